/*
 * One row of the exam expertise table, one per expert with a positive plan.
 */
namespace LORVENIA.Bll.Features.Expertises.GetByExamId;

public sealed record GetExpertisesByExamResult(
    int ExpertId,
    string ExpertFio,
    int? Plan,
    int? Checked,
    bool ResultsImported,
    bool WereWorksIssued,
    DateTime? IssueDate,
    Guid? ExpertiseId
);
