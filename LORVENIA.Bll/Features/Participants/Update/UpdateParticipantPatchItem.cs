/*
 * Holds one participant's replacement values; omitted Auditory and Status default to null.
 */
namespace LORVENIA.Bll.Features.Participants.Update
{
    public sealed record UpdateParticipantPatchItem(
        System.Guid ParticipantId,
        bool        IsOvz,
        string      Class,
        int?        Auditory = null,
        int?        Status   = null);
}
