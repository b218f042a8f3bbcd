/*
 * Returns every expert as an ExpertDto in a single read-only query, with a flag telling whether
 * the expert has any packages.
 */
using System;
using System.Collections.Generic;
using LORVENIA.Bll.Features.Models;
using LORVENIA.Dal;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace LORVENIA.Bll.Features.Expert.GetAll;

public sealed class GetAllExpertsHandler(Is9DbContext db)
    : IRequestHandler<GetAllExpertsQuery, IReadOnlyList<ExpertDto>>
{
    public async Task<IReadOnlyList<ExpertDto>> Handle(GetAllExpertsQuery request, CancellationToken ct)
    {
        // Because Packages.Any() sits inside the Select, it becomes part of the database query
        // instead of loading the packages. AsNoTracking is enough since nothing is saved. An empty
        // table gives an empty list.
        var items = await db.Experts
            .AsNoTracking()
            .Select(x => new ExpertDto(
                x.Id,
                x.FirstName,
                x.LastName,
                x.MiddleName,
                x.Position,
                x.Packages.Any()))
            .ToListAsync(ct);

        return items;
    }
}
