namespace LORVENIA.Bll.Features.Expertise.DeleteManualAudio;

/// <summary>
/// Removes the audio that was uploaded by hand for one participant of the package.
/// </summary>
public record DeleteManualAudioCommand(Guid ExpertisePackageId, Guid ParticipantGlobalId) : IRequest<DeleteManualAudioResult>;
