/*
 * Request listing participant ids whose audio answer details are wanted; a null or empty list
 * yields an empty result.
 */
using LORVENIA.Bll.Features.Models;
using MediatR;

namespace LORVENIA.Bll.Features.Participants.GetParticipantsAudioInfo;

public sealed record GetParticipantsAudioInfoQuery(
    IReadOnlyList<Guid> ParticipantIds) : IRequest<IReadOnlyList<ParticipantAudioInfoDto>>;
