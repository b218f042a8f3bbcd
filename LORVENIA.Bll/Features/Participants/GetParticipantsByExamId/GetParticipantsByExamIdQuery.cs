/*
 * Request naming the exam whose participants are listed, sorted by last name.
 */
using MediatR;
using LORVENIA.Bll.Features.Models;

namespace LORVENIA.Bll.Features.Participants.GetParticipantsByExamId;

public record GetParticipantsByExamIdQuery(
    Guid ExamId
    ) : IRequest<List<ParticipantDto>>;
