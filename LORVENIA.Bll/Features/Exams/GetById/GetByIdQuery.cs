/*
 * MediatR request for one exam and its participants, keyed by exam id.
 */
using MediatR;

namespace LORVENIA.Bll.Features.Exams.GetById
{
    public record GetByIdQuery(Guid ExamId) : IRequest<GetByIdResult>;
}
