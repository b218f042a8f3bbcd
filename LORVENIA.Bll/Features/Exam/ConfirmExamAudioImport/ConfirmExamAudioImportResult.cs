namespace LORVENIA.Bll.Features.Exam.ConfirmExamAudioImport;

/// <summary>
/// Результат подтверждения импорта аудиофайлов
/// </summary>
/// <param name="ExamId">Id теста, для которого выполнялся импорт</param>
/// <param name="MovedNewCount">Количество новых файлов, перемещённых в целевой каталог</param>
/// <param name="OverwrittenCount">Количество существующих файлов, перезаписанных новой версией</param>
/// <param name="SkippedKeepOldCount">Количество пропущенных файлов, для которых сохранена старая версия</param>
/// <param name="NotFoundParticipantIds">Id участников, отсутствующих в тесте (файлы без совпадений)</param>
public sealed record ConfirmExamAudioImportResult(
    Guid ExamId,
    int MovedNewCount,
    int OverwrittenCount,
    int SkippedKeepOldCount,
    IReadOnlyList<Guid> NotFoundParticipantIds);
