/*
 * Scoring criterion with a name and integer min/max bounds, plus the participant marks recorded
 * against it.
 */
namespace LORVENIA.Dal.Models;

public class Criteria
{

    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public int MinValue { get; set; }
    public int MaxValue { get; set; }
    public List<ParticipantMark> Marks { get; set; } = new();
}
