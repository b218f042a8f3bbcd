/*
 * Answer variant of an exam; Value is required and limited to 50 characters.
 */
namespace LORVENIA.Dal.Models;

public class ExamVariant
{
    
    public int Id { get; set; }
    public string Value { get; set; } = string.Empty;
    public Guid ExamId { get; set; }
    public Exam Exam {get; set;}
}
