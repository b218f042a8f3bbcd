using MediatR;

namespace LORVENIA.Bll.Features.Expertises.GetByExamId;

/// <summary>
/// Запрос таблицы ЭПК для указанного экзамена.
/// </summary>
/// <param name="ExamId">Идентификатор экзамена.</param>
public sealed record GetExpertisesByExamQuery(Guid ExamId) : IRequest<IReadOnlyList<GetExpertisesByExamResult>>;
