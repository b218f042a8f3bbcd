using LORVENIA.Bll.Features.Expertises.GetByExamId;
using MediatR;

namespace LORVENIA.Bll.Features.Expertises.Create;

/// <summary>
/// Запрос создания пакетов для экспертов на экзамене.
/// </summary>
/// <param name="ExamId">ID экзамена.</param>
/// <param name="Items">Список пакетов для создания (ExpertId, WorksCount).</param>
public sealed record CreateExpertisePackagesCommand(
    Guid ExamId,
    IReadOnlyList<CreateExpertisePackageItem> Items) : IRequest<IReadOnlyList<GetExpertisesByExamResult>>;

/// <summary>
/// One package request: the expert to receive works and how many works to assign to that expert.
/// </summary>
public sealed record CreateExpertisePackageItem(
    int ExpertId,
    int WorksCount);

/// <summary>
/// Outcome for one created package, with the number of works actually assigned to the expert.
/// </summary>
public sealed record CreateExpertisePackageResult(
    Guid ExpertisePackageId,
    Guid ExamId,
    int ExpertId,
    int AssignedCount);
