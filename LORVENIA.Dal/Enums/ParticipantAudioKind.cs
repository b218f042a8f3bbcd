namespace LORVENIA.Dal.Enums;

/// <summary>
/// OriginalTranscode is the audio that came with the package; Manual is one uploaded by hand.
/// </summary>
public enum ParticipantAudioKind
{
    OriginalTranscode,
    Manual
}
