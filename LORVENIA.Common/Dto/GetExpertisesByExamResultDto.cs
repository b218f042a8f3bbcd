/*
 * Immutable per-expert result row in which the counts, issue date and expertise id may be null.
 */
namespace LORVENIA.Common.Dto;

using System;

public sealed record GetExpertisesByExamResultDto(int ExpertId, string ExpertFio, int? Plan, int? Checked, bool WereWorksIssued, DateTime? IssueDate, Guid? ExpertiseId);
