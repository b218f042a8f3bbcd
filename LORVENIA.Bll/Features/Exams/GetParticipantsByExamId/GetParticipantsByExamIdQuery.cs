/*
 * MediatR request for one exam's participants, answered with a ParticipantDto list.
 */
using LORVENIA.Bll.Features.Exams.Models;
using MediatR;

namespace LORVENIA.Bll.Features.Exams.GetParticipantsByExamId
{
    public record GetParticipantsByExamIdQuery(Guid ExamId) : IRequest<List<ParticipantDto>>;
}
