/*
 * Flat list row for one expertise package, with its exam date as preformatted text.
 */
namespace LORVENIA.Bll.Features.Expertise.GetAll.Models;

public class ExpertiseListItemDto
{
    public Guid ExpertisePackageId { get; set; }
    public string Ppe { get; set; } = string.Empty;
    /// <summary>
    /// Holds dd.MM.yyyy text, so string order is not date order.
    /// </summary>
    public string ExamDate { get; set; } = string.Empty;
    public string ExpertFirstName { get; set; } = string.Empty;
    public string ExpertMiddleName { get; set; } = string.Empty;
    public string ExpertLastName { get; set; } = string.Empty;
}
