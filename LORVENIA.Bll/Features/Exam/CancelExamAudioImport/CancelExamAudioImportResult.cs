namespace LORVENIA.Bll.Features.Exam.CancelExamAudioImport;

/// <summary>
/// Результат отмены импорта аудиофайлов
/// </summary>
public sealed record CancelExamAudioImportResult;
