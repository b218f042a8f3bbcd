namespace LORVENIA.Bll.Features.Exams.Export.Models;

/// <summary>
/// Экспорт аудио записей ИС-9 в файл на рабочее место.
/// </summary>
/// <param name="BasePath">Базовый путь для сохранения файла.</param>
public sealed record ExportExamRequest(
    string? BasePath = null);
