namespace LORVENIA.Dal.Enums;

/// <summary>
/// Status of a participant's work as the exam's protocol records it.
/// </summary>
public enum ParticipantStatus
{
    None,
    Pending,
    Uploaded,
    Completed,
    CompletedNoScan,
    Checked,
    AppealedRefused,
    Decertified,
    Removed
}
