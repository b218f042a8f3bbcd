/*
 * Names the participant whose answer ends, within one exam.
 */
using MediatR;

namespace LORVENIA.Bll.Features.Participants.MarkParticipantEnd;

public record MarkParticipantEndCommand(Guid ExamId, Guid ParticipantId) : IRequest;
