/*
 * The command carries the package id and the issue date to restore, and it yields an empty result.
 */
using MediatR;

namespace LORVENIA.Bll.Features.Expertises.CancelExport;

public sealed record CancelExportExpertisePackageCommand(Guid ExpertisePackageId, DateTime? PreviousIssueDate)
    : IRequest<CancelExportExpertisePackageResult>;

public sealed record CancelExportExpertisePackageResult();

public sealed record CancelExportExpertisePackageItem(DateTime? PreviousIssueDate);
