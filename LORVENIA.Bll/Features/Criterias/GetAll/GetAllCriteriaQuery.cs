/*
 * Answers a MediatR query with every criterion the repository returns, each copied into a flat DTO
 * of id, name and value range. A repository failure is logged and yields an empty list rather than
 * an exception, so callers cannot tell a load error from an empty table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LORVENIA.Dal.Models;
using LORVENIA.Dal.Repositories.Interfaces;
using MediatR;
using Microsoft.Extensions.Logging;

namespace LORVENIA.Bll.Features.Criterias.GetAll;

public class CriteriaDto
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;

    public int MinValue { get; set; }

    public int MaxValue { get; set; }
}

public record GetAllCriteriaQuery() : IRequest<List<CriteriaDto>>;

public class GetAllCriteriaQueryHandler(
    ICriteriaRepository repository,
    ILogger<GetAllCriteriaQueryHandler> logger
) : IRequestHandler<GetAllCriteriaQuery, List<CriteriaDto>>
{
    public async Task<List<CriteriaDto>> Handle(GetAllCriteriaQuery request,
        CancellationToken cancellationToken)
    {
        // Starts empty so that a failed load still maps to an empty result.
        var criteria = new List<LORVENIA.Dal.Models.Criteria>();

        try
        {
            criteria = await repository.GetAllAsync();
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Не удалось получить критерии из БД");
        }

        return criteria.Select(x =>
                new CriteriaDto
                {
                    Id = x.Id,
                    Name = x.Name,
                    MinValue = x.MinValue,
                    MaxValue = x.MaxValue,
                })
            .ToList();
    }
}
