/*
 * Checks a request that assigns experts to one exam, then splits the exam's eligible participants
 * among the listed experts in request order and returns a summary for each expert. An empty list,
 * a missing exam or any unknown expert id is rejected before a transaction is opened. Inside the
 * transaction, eligible participants are handed out in consecutive slices, one new package per
 * slice, and the exam status change is saved and committed with them. Afterwards every expert is
 * read back with their newest package for the exam.
 */
using LORVENIA.Bll.Features.Expertises.GetByExamId;
using LORVENIA.Common.ErrorHandling;
using LORVENIA.Common.Exceptions;
using LORVENIA.Dal;
using LORVENIA.Dal.Enums;
using LORVENIA.Dal.Models;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Logging;

namespace LORVENIA.Bll.Features.Expertises.Create;

public sealed class CreateExpertisePackagesHandler : IRequestHandler<CreateExpertisePackagesCommand, IReadOnlyList<GetExpertisesByExamResult>>
{
    private ILogger<CreateExpertisePackagesHandler> _logger;
    private readonly Is9DbContext _db;

    public CreateExpertisePackagesHandler(Is9DbContext db, ILogger<CreateExpertisePackagesHandler> logger)
    {
        _logger = logger;
        _db = db;
    }

    public async Task<IReadOnlyList<GetExpertisesByExamResult>> Handle(CreateExpertisePackagesCommand request, CancellationToken ct)
    {
        if (request.Items == null || request.Items.Count == 0)
        {
            _logger.LogWarning("Список назначений пуст.");
            throw StationsError.ErrorRegistry.Common.System.ValidationError.Throw("Список назначений пуст.");
        }

        var exam = await _db.Exams.AsTracking()
            .FirstOrDefaultAsync(e => e.Id == request.ExamId, ct);
        if (exam is null)
        {
            _logger.LogWarning("Дата ИС-9 {ExamId} не найдена.", request.ExamId);
            throw StationsError.ErrorRegistry.Management.Exam.NotFound.Throw();
        }

        // Ids are de-duplicated only for the existence check; a repeated expert in Items still
        // gets a separate package. Example: ids A and B where only A exists gives notFound = [B],
        // and the error lists "B".
        var expertIds = request.Items.Select(i => i.ExpertId).Distinct().ToArray();
        var existingExperts = await _db.Experts.AsNoTracking()
            .Where(x => expertIds.Contains(x.Id))
            .Select(x => x.Id)
            .ToListAsync(ct);
        var notFound = expertIds.Except(existingExperts).ToArray();
        if (notFound.Length > 0)
        {
            _logger.LogWarning("Не найдены эксперты: {notFound}.", string.Join(", ", notFound));
            throw StationsError.ErrorRegistry.Management.Expert.ExpertsNotFound.Throw(string.Join(", ", notFound));
        }

        // Транзакция
        await using IDbContextTransaction tx = await _db.Database.BeginTransactionAsync(ct);

        // Because && binds tighter than ||, the filter is (has audio and no status) or
        // decertified, and both cases must belong to this exam and have no package yet. Ordering
        // by id makes the split repeatable.
        var participants = await _db.Participants
            .Where(p => p.ExamId == request.ExamId
                        && (p.HasAudio && p.Status == null || p.Status == ParticipantStatus.Decertified)
                        && p.ExpertisePackageId == null)
            .OrderBy(p => p.Id)
            .ToListAsync(ct);

        _logger.LogInformation("Доступно участников для распределения: {available}", participants.Count);

        // Index of the next participant not yet placed in a package.
        int cursor = 0;
        foreach (var item in request.Items)
        {
            // This throw happens before SaveChangesAsync, so none of the packages added earlier in
            // the loop are written.
            if (item.WorksCount <= 0)
            {
                _logger.LogWarning("WorksCount должен быть положительным (ExpertId={ExpertId}).", item.ExpertId);
                throw StationsError.ErrorRegistry.Management.Package.WorksCountError.Throw();
            }

            // Takes what the item asks for, capped by what is left. Example: 10 participants and
            // items of 4, 4 and 4 give slices of 4, 4 and 2, and a fourth item gets 0 and is
            // skipped, so no empty package is created.
            int take = Math.Min(item.WorksCount, Math.Max(0, participants.Count - cursor));
            if (take <= 0) continue;

            var slice = participants.GetRange(cursor, take);
            cursor += take;

            // CreatedAt uses local time, and the summary query later uses it to pick each expert's
            // newest package.
            var pkg = new ExpertisePackage
            {
                Id = Guid.NewGuid(),
                CreatedAt = DateTime.Now,
                LastIssuedDateTime = null,
                ExpertId = item.ExpertId,
                ExamId = request.ExamId,
                Participants = [],
            };

            pkg.Participants.AddRange(slice);
            await _db.ExpertisePackages.AddAsync(pkg, ct);
        }

        // The exam was loaded with tracking, so this change is saved in the same SaveChangesAsync
        // call as the new packages.
        exam.ExamStatus = ExamStatus.ExpertsAssigned;
        await _db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);

        // Runs after the commit over all experts, not only those in the request. An expert with no
        // package for this exam gets a null count and false flags. The middle name is appended
        // only when present.
        List<GetExpertisesByExamResult> result = (await _db.Experts.AsNoTracking()
                .GroupJoin(
                    _db.ExpertisePackages.AsNoTracking().Where(x => x.ExamId == request.ExamId),
                    e => e.Id,
                    x => x.ExpertId,
                    (e, g) => new { e, x = g.OrderByDescending(z => z.CreatedAt).FirstOrDefault() })
                .OrderBy(z => z.e.LastName).ThenBy(z => z.e.FirstName).ThenBy(z => z.e.MiddleName)
                .Select(z => new GetExpertisesByExamResult(
                    z.e.Id,
                    string.IsNullOrEmpty(z.e.MiddleName)
                        ? z.e.LastName + " " + z.e.FirstName
                        : z.e.LastName + " " + z.e.FirstName + " " + z.e.MiddleName,
                    z.x != null ? z.x.Participants.Count : null,
                    null,
                    z.x != null && z.x.ResultImportedAt != null,
                    z.x != null && z.x.LastIssuedDateTime.HasValue,
                    z.x != null ? z.x.LastIssuedDateTime : null,
                    z.x != null ? z.x.Id : null
                ))
                .ToListAsync(ct));

        return result;
    }
}
