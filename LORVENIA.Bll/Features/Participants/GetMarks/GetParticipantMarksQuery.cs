/*
 * Request carrying the single participant id whose marks are fetched.
 */
using MediatR;

namespace LORVENIA.Bll.Features.Participants.GetMarks;

public sealed record GetParticipantMarksQuery(Guid ParticipantId) : IRequest<GetParticipantMarksResult>;
