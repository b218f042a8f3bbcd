/*
 * Returns the result rows for one exam. It first reads only the exam's status and fails with a
 * not-found error if the exam does not exist. Participants of that exam are then loaded in one
 * projection, with a filter that depends on that status. The rows get full names built in memory
 * and are ordered by total score and then by name.
 */
using LORVENIA.Common.Dal.Extensions;
using LORVENIA.Common.ErrorHandling;
using LORVENIA.Common.ErrorHandling.Models;
using LORVENIA.Common.Exceptions;
using LORVENIA.Dal;
using LORVENIA.Dal.Models;

using MediatR;

using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace LORVENIA.Bll.Features.Exam.GetResult;

/// <summary>
/// Обработчик запроса на получение результатов по экзамену.
/// </summary>
/// <param name="db">Контекст базы данных.</param>
/// <param name="logger">Сервис логирования.</param>
public sealed class GetExamResultsHandler(Is9DbContext db, ILogger<GetExamResultsHandler> logger) : IRequestHandler<GetExamResultsQuery, IReadOnlyList<GetExamResultsRow>>
{
    /// <summary>
    /// Выполняет получение результатов по экзамену.
    /// </summary>
    /// <param name="request">Запрос результатов по экзамену.</param>
    /// <param name="ct">Токен отмены операции.</param>
    /// <returns>Результаты по экзамену.</returns>
    public async Task<IReadOnlyList<GetExamResultsRow>> Handle(GetExamResultsQuery request, CancellationToken ct)
    {
        // Only the status column is selected, so a missing exam comes back as null rather than
        // throwing.
        var exam = await db.Exams
            .AsNoTracking()
            .Where(e => e.Id == request.ExamId)
            .Select(e => new { ExamStatus = e.ExamStatus })
            .FirstOrDefaultAsync(ct);

        if (exam == null)
        {
            logger.LogWarning("Не найден экзамен с идентификатором {examId}", request.ExamId);
            // The warning is logged before the registry error is raised as a NotFoundException, so
            // callers get no rows for an unknown exam.
            throw StationsError.ErrorRegistry.Management.Exam.NotFound.Throw<NotFoundException>();
        }

        var status = exam?.ExamStatus ?? 0;
        logger.LogInformation("Установлен статус экзамена {status}", (int)status);

        var query = db.Participants
            .AsNoTracking()
            .Where(p => p.ExamId == request.ExamId);

        // This relies on the enum's declared order: any status ordered before Published limits the
        // rows to participants whose status is Completed, Checked or AppealedRefused. From
        // Published onward, every participant of the exam is returned.
        if (status < Dal.Enums.ExamStatus.Published)
        {
            query = query.Where(p =>
                p.Status == Dal.Enums.ParticipantStatus.Completed ||
                p.Status == Dal.Enums.ParticipantStatus.Checked ||
                p.Status == Dal.Enums.ParticipantStatus.AppealedRefused
            );
        }

        // Sum over nullable marks yields null when a participant has no marks, so the ?? 0 turns
        // that into a total of 0. Expert id and name parts stay null when the participant has no
        // expertise package.
        var participants = await query
            .Select(p => new
            {
                ParticipantId = p.Id,
                LastName = p.LastName ?? "",
                FirstName = p.FirstName ?? "",
                MiddleName = p.MiddleName ?? "",
                p.IsOvz,
                Status = (int?)p.Status,
                UploadDate = p.ResultUploadedAt,
                VariantValue = p.Variant != null
                    ? p.Variant.Value
                    : null,
                ExpertId = p.ExpertisePackage != null
                    ? (int?)p.ExpertisePackage.ExpertId
                    : null,
                ExpertLast =
                    p.ExpertisePackage != null
                        ? p.ExpertisePackage.Expert.LastName
                        : null,
                ExpertFirst =
                    p.ExpertisePackage != null
                        ? p.ExpertisePackage.Expert.FirstName
                        : null,
                ExpertMiddle =
                    p.ExpertisePackage != null
                        ? p.ExpertisePackage.Expert.MiddleName
                        : null,
                TotalScore = p.Marks.Select(m => (int?)m.Value).Sum() ?? 0,
                p.IsLowScore
            })
            .ToListAsync(ct);

        // Full names are built from the materialized list, so this mapping and the sort run in
        // memory.
        return participants
            .Select(x =>
            {
                var participantFio = StringExtensions.BuildFio(x.LastName, x.FirstName, x.MiddleName);
                var expertFio = StringExtensions.BuildFio(x.ExpertLast, x.ExpertFirst, x.ExpertMiddle);

                return new GetExamResultsRow(
                    x.ExpertId,
                    expertFio,
                    x.ParticipantId,
                    participantFio,
                    x.IsOvz,
                    x.Status,
                    x.VariantValue,
                    x.UploadDate,
                    x.TotalScore,
                    x.IsLowScore
                );
            })
            .OrderByDescending(r => r.TotalScore)
            .ThenBy(r => r.ParticipantFio)
            .ToList();
    }
}
