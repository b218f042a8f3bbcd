/*
 * Deletes an expert only when it exists and has no expertise packages. A missing id logs a warning
 * and throws a NotFoundException. An expert referenced by any package logs a warning and throws a
 * ConflictException, and nothing is removed. Otherwise the entity is removed and saved in one
 * SaveChangesAsync call.
 */
using System;
using System.Collections.Generic;
using LORVENIA.Common.ErrorHandling;
using LORVENIA.Common.Exceptions;
using LORVENIA.Dal;
using LORVENIA.Dal.Models;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using ErrorRegistry = LORVENIA.Common.ErrorHandling.StationsError.ErrorRegistry;

namespace LORVENIA.Bll.Features.Expert.Delete;

public sealed class DeleteExpertHandler(Is9DbContext db, ILogger<DeleteExpertHandler> logger)
    : IRequestHandler<DeleteExpertCommand, Unit>
{
    public async Task<Unit> Handle(DeleteExpertCommand request, CancellationToken ct)
    {
        var expert = await db.Experts.FirstOrDefaultAsync(x => x.Id == request.ExpertId, ct);

        if (expert is null)
        {
            logger.LogWarning("Эксперт {expertId} не найден.", request.ExpertId);
            throw ErrorExtensions.Throw<NotFoundException>(ErrorRegistry.Management.Expert.NotFound);
        }

        // AnyAsync runs as an existence query on ExpertisePackages by ExpertId, so no package rows
        // are loaded just to decide whether the delete may go ahead.
        var hasPackages = await db.ExpertisePackages.AnyAsync(p => p.ExpertId == expert.Id, ct);
        if (hasPackages)
        {
            logger.LogWarning("У эксперта {expertId} имеются привязанные экспертизы", request.ExpertId);
            throw ErrorExtensions.Throw<ConflictException>(ErrorRegistry.Management.Expert.HasPackages);
        }

        db.Experts.Remove(expert);
        await db.SaveChangesAsync(ct);

        return Unit.Value;
    }
}
