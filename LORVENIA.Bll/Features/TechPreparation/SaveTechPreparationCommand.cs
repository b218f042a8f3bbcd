namespace LORVENIA.Bll.Features.TechPreparation;

/// <summary>
/// Form fields of a finished tech preparation: the exam and the devices it was made on.
/// </summary>
public sealed class SaveTechPreparationCommand : IRequest
{
    public Guid ExamId { get; set; }
    public string InputDeviceName { get; set; } = string.Empty;
    public string OutputDeviceName { get; set; } = string.Empty;
}
