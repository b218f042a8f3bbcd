namespace LORVENIA.Bll.Features.Exams.UploadExam;

/// <summary>
/// Результат обработки XML с ИС-9
/// </summary>
public class UploadExamXmlResult
{
    public UploadExamXmlStatus Status { get; set; }
    public string? FileName { get; set; }
    /// <summary>
    /// Filled in only for ExamAlreadyExists, to show which exam already exists.
    /// </summary>
    public DateTime? ExamDate { get; set; }
    public int? Ppe { get; set; }
}
