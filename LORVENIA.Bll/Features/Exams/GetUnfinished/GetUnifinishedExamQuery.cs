/*
 * Parameterless MediatR request answered by GetUnifinishedExamResult.
 */
using MediatR;

namespace LORVENIA.Bll.Features.Exams.GetUnfinished
{
    public record GetUnifinishedExamQuery() : IRequest<GetUnifinishedExamResult>;
}
