using MediatR;

namespace LORVENIA.Bll.Features.Exam.GetById;

/// <summary>
/// Запрос на получение ИС-9 по идентификатору.
/// </summary>
/// <param name="ExamId">Идентификатор ИС-9.</param>
public sealed record GetExamByIdQuery(Guid ExamId) : IRequest<ExamByIdDto>;
