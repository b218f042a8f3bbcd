/*
 * Package issued to one expert that owns one exam; deleting the package also deletes the exam.
 */
namespace LORVENIA.Dal.Models;

public class ExpertisePackage
{

    public Guid Id { get; set; }
    
    public DateTime IssueDate { get; set; }
    public DateTime? LastSaveDateTime { get; set; }
    
    public int ExpertId { get; set; }
    public Expert Expert { get; set; }
    
    public Exam Exam { get; set; }
}
