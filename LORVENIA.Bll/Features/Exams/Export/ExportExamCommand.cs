using LORVENIA.Bll.Features.Exams.Export.Models;

namespace LORVENIA.Bll.Features.Exams.Export;

/// <summary>
/// Команда для экспорта аудио записей ИС-9 в файл на рабочее место.
/// </summary>
/// <param name="ExamId">Уникальный идентификатор ИС-9.</param>
/// <param name="BasePath">Базовый путь.</param>
public sealed record ExportExamCommand(
    Guid ExamId,
    string? BasePath = null) : IRequest<ExportExamResult>;
