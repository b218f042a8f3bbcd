using MediatR;

namespace LORVENIA.Bll.Features.Exam.CancelExamAudioImport;

/// <summary>
/// Отменяет импорт аудиофайлов.
/// 
/// Параметры:
/// - ExamId: идентификатор теста (Guid), для которого отменяется импорт.
/// </summary>
/// <param name="ExamId">Id теста, для которого будет отменен импорт.</param>
public sealed record CancelExamAudioImportCommand(Guid ExamId) : IRequest<CancelExamAudioImportResult>;
