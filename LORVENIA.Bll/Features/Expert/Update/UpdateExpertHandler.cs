/*
 * Overwrites an existing expert's names and position and returns the result as an ExpertDto.
 * Validation runs before any query, so invalid input never touches the database. The expert is
 * then loaded together with its packages; a missing id logs a warning and throws a
 * NotFoundException. All four fields are replaced with trimmed request values, NormalizedName is
 * recomputed from them, and one save writes the change. The returned package flag comes from the
 * collection loaded at the start.
 */
using System;
using LORVENIA.Dal.Models;

namespace LORVENIA.Bll.Features.Expert.Update;

using global::LORVENIA.Bll.Extensions;
using global::LORVENIA.Bll.Features.Models;
using global::LORVENIA.Common.ErrorHandling;
using global::LORVENIA.Common.Exceptions;
using global::LORVENIA.Dal;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using ErrorRegistry = global::LORVENIA.Common.ErrorHandling.StationsError.ErrorRegistry;

public sealed class UpdateExpertHandler(Is9DbContext db, ILogger<UpdateExpertHandler> logger)
    : IRequestHandler<UpdateExpertCommand, ExpertDto>
{
    public async Task<ExpertDto> Handle(UpdateExpertCommand request, CancellationToken ct)
    {
        Validate(request);

        // Include loads Packages so that Packages.Any() in the returned DTO reflects stored
        // packages; without it, the collection would not be loaded by this query.
        var expert = await db.Experts.Include(x => x.Packages).FirstOrDefaultAsync(x => x.Id == request.Id, ct);
        if (expert is null)
        {
            logger.LogWarning("Эксперт {Id} не найден.", request.Id);
            throw ErrorExtensions.Throw<NotFoundException>(ErrorRegistry.Management.Expert.NotFound);
        }

        expert.FirstName = request.FirstName.Trim();
        expert.LastName = request.LastName.Trim();
        // A null MiddleName or Position clears the stored value rather than keeping the old one.
        expert.MiddleName = request.MiddleName?.Trim();
        expert.Position = request.Position?.Trim();
        // This must follow the assignments above, so the normalized name matches the new trimmed
        // names.
        expert.NormalizedName = ExpertNameExtensions.NormalizedName(expert);

        await db.SaveChangesAsync(ct);

        return new ExpertDto(expert.Id, expert.FirstName, expert.LastName, expert.MiddleName, expert.Position, expert.Packages.Any());
    }

    /// <summary>
    /// Same checks as on create: blank or null names are rejected first, then lengths over 128
    /// counted before trimming.
    /// </summary>
    private static void Validate(UpdateExpertCommand dto)
    {
        if (string.IsNullOrWhiteSpace(dto.FirstName))
            throw ErrorExtensions.Throw<ValidationException>(ErrorRegistry.Common.System.ValidationError, "Имя обязательно.");

        if (string.IsNullOrWhiteSpace(dto.LastName))
            throw ErrorExtensions.Throw<ValidationException>(ErrorRegistry.Common.System.ValidationError, "Фамилия обязательна.");

        if (dto.FirstName.Length > 128)
            throw ErrorExtensions.Throw<ValidationException>(ErrorRegistry.Common.System.ValidationError, "Имя слишком длинное (макс 128).");

        if (dto.LastName.Length > 128)
            throw ErrorExtensions.Throw<ValidationException>(ErrorRegistry.Common.System.ValidationError, "Фамилия слишком длинная (макс 128).");
    }
}
