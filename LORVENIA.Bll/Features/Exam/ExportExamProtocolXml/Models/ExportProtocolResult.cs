namespace LORVENIA.Bll.Features.Exam.ExportExamProtocolXml.Models;

/// <summary>Результат экспорта XML-протокола</summary>
public sealed class ExportProtocolResult
{
    /// <summary>Полный путь к созданному файлу</summary>
    public string? FilePath { get; set; }

    /// <summary>Имя созданного файла</summary>
    public string? FileName { get; set; }

    /// <summary>Признак успешного завершения</summary>
    public bool IsSuccess => Errors.Count == 0 && !string.IsNullOrEmpty(FilePath);

    /// <summary>Список ошибок</summary>
    public List<string> Errors { get; set; } = new();
}
