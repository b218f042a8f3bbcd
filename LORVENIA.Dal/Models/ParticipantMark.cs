/*
 * One participant's mark for one criterion; Value is nullable, so a mark row can exist without a
 * score.
 */
namespace LORVENIA.Dal.Models;

public class ParticipantMark
{
    public Guid Id { get; set; }
    public int? Value { get; set; }
    
    public int CriteriaId { get; set; }
    public Criteria Criteria { get; set; } = null!;
    
    public Guid ParticipantId { get; set; }
    public Participant Participant { get; set; } = null!;
}
