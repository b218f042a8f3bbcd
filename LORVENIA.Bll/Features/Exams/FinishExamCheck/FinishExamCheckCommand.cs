/*
 * MediatR request carrying an exam id and password, answered with an ExamCheckActionResult.
 */
using LORVENIA.Bll.Features.Exams.Models;
using MediatR;

namespace LORVENIA.Bll.Features.Exams.FinishExamCheck
{
    public record FinishExamCheckCommand(Guid ExamId, string Password) : IRequest<ExamCheckActionResult>;
}
