namespace LORVENIA.Bll.Features.Exams.ExportResultPdf.Models;

/// <summary>
/// Экспорт результатов всех участников ИС-9 в один PDF файл.
/// </summary>
/// <param name="BasePath">Базовый путь для сохранения файла.</param>
public sealed record ExportPdfRequest(
    string? BasePath = null);
