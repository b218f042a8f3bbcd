/*
 * Request that asks for the stored exam with this Id to be re-evaluated, returning its resulting
 * status.
 */
using LORVENIA.Dal.Enums;
using MediatR;

namespace LORVENIA.Bll.Features.Exam.UpdateExamStatus;

public sealed record UpdateExamStatusCommand(Guid ExamId) : IRequest<ExamStatus>;
