/*
 * Parameterless MediatR request answered with every exam as an ExamDto list.
 */
using LORVENIA.Bll.Features.Exams.Models;
using MediatR;

namespace LORVENIA.Bll.Features.Exams.GetAll
{
    public record GetAllExamsQuery() : IRequest<List<ExamDto>>;
}
