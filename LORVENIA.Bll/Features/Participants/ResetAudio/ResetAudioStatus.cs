/*
 * Possible outcomes of resetting a participant's audio recording.
 */
namespace LORVENIA.Bll.Features.Participants.ResetAudio;

public enum ResetAudioStatus
{
    Success,
    InvalidPassword,
    ParticipantNotFound,
    FileNotFound,
    Error
}
