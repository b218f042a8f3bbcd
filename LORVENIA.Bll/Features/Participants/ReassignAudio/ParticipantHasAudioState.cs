/*
 * Immutable record with value equality, holding one participant's audio flags and auditorium
 * number.
 */
namespace LORVENIA.Bll.Features.Participants.ReassignAudio;

public sealed record ParticipantHasAudioState(
    Guid ParticipantId, 
    Guid GlobalId, 
    bool HasAudio, 
    bool IsAudioReplaced,
    string AuditoriumNumber);
