namespace LORVENIA.Dal.Enums;

/// <summary>
/// Grading progress of one participant's work.
/// </summary>
public enum ParticipantWorkStatus
{
    NotStarted,
    InProgress,
    Completed
}
