using MediatR;
using System.Collections.Generic;

namespace LORVENIA.Bll.Features.Participants.ReassignAudio
{
    /* ---------- Команда, принимаемая хэндлером MediatR ---------- */
    public sealed record ReassignTwoParticipantsAudioCommand(
        System.Guid ExamId,
        IReadOnlyList<ReassignAudioItem> Items)
        : IRequest<ReassignTwoParticipantsAudioResult>;

    /* ---------- Один изменяемый участник ---------- */
    public sealed record ReassignAudioItem(
        System.Guid ParticipantId,
        System.Guid? NewGlobalId);
}
