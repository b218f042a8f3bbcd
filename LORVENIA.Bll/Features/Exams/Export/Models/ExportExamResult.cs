namespace LORVENIA.Bll.Features.Exams.Export.Models;

/// <summary>
/// Success needs both an empty error list and a non-empty file path.
/// </summary>
public sealed class ExportExamResult
{
    /// <summary>
    /// Полный путь к созданному файлу.
    /// </summary>
    public string? FilePath { get; set; }

    /// <summary>
    /// Имя файла.
    /// </summary>
    public string? FileName { get; set; }

    /// <summary>
    /// Ошибки при выполнении.
    /// </summary>
    public List<string> Errors { get; set; } = [];

    /// <summary>
    /// Был ли экспорт успешным.
    /// </summary>
    public bool IsSuccess => Errors.Count == 0 && !string.IsNullOrEmpty(FilePath);
}
