/*
 * Undoes an export of an expertise package by writing the supplied previous issue date back into
 * its LastIssuedDateTime. A missing package is logged as a warning and ends in a NotFoundException
 * from the error registry. Otherwise the change is saved and an empty result is returned.
 */
using LORVENIA.Common.ErrorHandling;
using LORVENIA.Common.ErrorHandling.StationsError;
using LORVENIA.Common.Exceptions;
using LORVENIA.Dal;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace LORVENIA.Bll.Features.Expertises.CancelExport;

public sealed class CancelExportExpertisePackageHandler
    : IRequestHandler<CancelExportExpertisePackageCommand, CancelExportExpertisePackageResult>
{
    private readonly Is9DbContext _db;
    private readonly ILogger<CancelExportExpertisePackageHandler> _logger;

    public CancelExportExpertisePackageHandler(
        Is9DbContext db,
        ILogger<CancelExportExpertisePackageHandler> logger)
    {
        _db = db;
        _logger = logger;
    }

    public async Task<CancelExportExpertisePackageResult> Handle(
        CancelExportExpertisePackageCommand request,
        CancellationToken ct)
    {
        // Tracking lets the context detect the assignment below, so that SaveChangesAsync writes
        // it to the database.
        var pkg = await _db.ExpertisePackages
            .AsTracking()
            .FirstOrDefaultAsync(p => p.Id == request.ExpertisePackageId, ct);

        if (pkg is null)
        {
            _logger.LogWarning("Экспертиза (пакет) {expertisePackageId} не найдена.", request.ExpertisePackageId);
            throw ErrorRegistry.Management.Package.NotFound.Throw<NotFoundException>();
        }

        // A null PreviousIssueDate clears the stored date.
        pkg.LastIssuedDateTime = request.PreviousIssueDate;

        await _db.SaveChangesAsync(ct);

        return new CancelExportExpertisePackageResult();
    }
}
