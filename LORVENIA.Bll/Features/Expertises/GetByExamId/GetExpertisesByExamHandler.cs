/*
 * Builds the per-expert expertise table for one exam. A missing exam stops the request with an
 * InvalidOperationException before any expert data is read. Every expert is then loaded in one
 * query with their newest expertise row for that exam. The rows are mapped in memory, and only
 * experts with a positive plan are returned and counted in the log.
 */
using LORVENIA.Dal;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace LORVENIA.Bll.Features.Expertises.GetByExamId;

/// <summary>
/// Обрабатывает запрос <see cref="GetExpertisesByExamQuery"/>.
/// </summary>
public sealed class GetExpertisesByExamHandler
    : IRequestHandler<GetExpertisesByExamQuery, IReadOnlyList<GetExpertisesByExamResult>>
{
    private Is9DbContext _db;
    private ILogger<GetExpertisesByExamHandler> _logger;

    /// <summary>
    /// Создаёт экземпляр обработчика.
    /// </summary>
    public GetExpertisesByExamHandler(
        Is9DbContext db,
        ILogger<GetExpertisesByExamHandler> logger)
    {
        _db = db;
        _logger = logger;
    }

    /// <summary>
    /// Возвращает список строк экспертизы для запрошенного экзамена.
    /// </summary>
    public async Task<IReadOnlyList<GetExpertisesByExamResult>> Handle(GetExpertisesByExamQuery request, CancellationToken ct)
    {
        // SingleOrDefaultAsync returns null when no exam matches and throws if more than one does.
        var examMeta = await _db.Exams
            .AsNoTracking()
            .Where(e => e.ExamId == request.ExamId)
            .Select(e => new
            {
                e.ExamId,
                e.Status,
            })
            .SingleOrDefaultAsync(ct);

        if (examMeta is null)
        {
            throw new InvalidOperationException($"Exam with id '{request.ExamId}' was not found.");
        }

        // All experts are read, not only those tied to the exam; the correlated subquery takes the
        // newest row by CreatedAtUtc, or null when the expert has none here.
        var rows = await _db.Experts
            .AsNoTracking()
            .Select(p => new
            {
                p.ExpertId,
                p.ExpertFio,
                Manual = _db.Expertises
                    .Where(l => l.ExamId == request.ExamId
                        && l.ExpertId == p.ExpertId)
                    .OrderByDescending(l => l.CreatedAtUtc)
                    .Select(l => new
                    {
                        l.PlannedCount,
                        l.ActualCount,
                        l.ExpertisePackage!.Status,
                        l.WereWorksIssued,
                        l.WorksIssuedAt,
                        l.ExpertisePackageId,
                    })
                    .FirstOrDefault(),
            })
            .ToListAsync(ct);

        // ResultsImported is true only when the newest row's package has RESULTS status, and a
        // null issued flag counts as false. Plan > 0 drops experts with no row or with a plan of
        // null or 0, since a lifted comparison with null is false.
        var results = rows
            .Select(r => new GetExpertisesByExamResult
            (
                r.ExpertId,
                r.ExpertFio,
                r.Manual == null
                    ? null
                    : r.Manual.PlannedCount == null ? null : (int)r.Manual.PlannedCount,
                r.Manual == null
                    ? null
                    : r.Manual.ActualCount == null ? null : (int)r.Manual.ActualCount,
                r.Manual?.Status == Dal.Enums.ExamStatus.RESULTS,
                r.Manual == null || r.Manual.WereWorksIssued == null
                    ? false
                    : r.Manual.WereWorksIssued == true,
                r.Manual?.WorksIssuedAt,
                r.Manual?.ExpertisePackageId
            ))
            .Where(r => r.Plan > 0)
            .ToList();

        _logger.LogInformation(
            "Загружена таблица ЭПК для экзамена {ExamId}. Экспертов: {Count}.",
            request.ExamId,
            results.Count);

        return results;
    }
}
