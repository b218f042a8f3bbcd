namespace LORVENIA.Dal.Models;

/// <summary>
/// One finished tech preparation of an exam, with the devices it was made on.
/// </summary>
public class TechPreparationCheck
{
    public Guid Id { get; set; }
    public Guid ExamId { get; set; }
    public Exam Exam { get; set; } = null!;

    public string InputDeviceName { get; set; } = string.Empty;
    public string OutputDeviceName { get; set; } = string.Empty;
    public DateTime FinishedAt { get; set; }
}
