/*
 * Checks whether a different expert already has the same normalized name as the one submitted. The
 * handler trims the name parts into an ExpertCompareDto and derives its NormalizedName through
 * ExpertNameExtensions. It then asks the Experts table whether any other row shares that name.
 */
using LORVENIA.Bll.Extensions;
using LORVENIA.Dal;
using LORVENIA.Dal.Models;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace LORVENIA.Bll.Features.Expert.Validate;

/// <summary>
/// Implements IExpert so that ExpertNameExtensions.NormalizedName can accept it.
/// </summary>
public class ExpertCompareDto : IExpert
{
    public int Id { get; set; }
    public string FirstName { get; set; } = string.Empty;
    public string LastName { get; set; } = string.Empty;
    public string NormalizedName { get; set; } = string.Empty;
    public string? MiddleName { get; set; }
}

public sealed class ValidateExpertExistsHandler : IRequestHandler<ValidateExpertExistsCommand, bool>
{
    private readonly Is9DbContext _db;

    public ValidateExpertExistsHandler(Is9DbContext db)
    {
        _db = db;
    }

    public async Task<bool> Handle(ValidateExpertExistsCommand request, CancellationToken ct)
    {
        // A null Id becomes -1, so the Id filter below excludes no row unless a row has Id -1.
        var dto = new ExpertCompareDto
        {
            Id = request.Id ?? -1,
            FirstName = request.FirstName?.Trim() ?? string.Empty,
            LastName = request.LastName?.Trim() ?? string.Empty,
            MiddleName = request.MiddleName?.Trim()
        };

        // Runs after trimming, so the normalized value is built from the trimmed parts.
        dto.NormalizedName = ExpertNameExtensions.NormalizedName(dto);

        // Returns true when the name is already held by an expert with a different Id.
        return await _db.Experts
            .AsNoTracking()
            .Where(x => x.Id != dto.Id)
            .Where(x => x.NormalizedName == dto.NormalizedName)
            .AnyAsync(ct);
    }
}
