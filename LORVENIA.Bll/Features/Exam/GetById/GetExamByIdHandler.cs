/*
 * Reads one exam by id as a read-only projection and returns its counts and status. If no row
 * matches, it logs the id and throws a not-found exception taken from the error registry.
 */
using LORVENIA.Common.ErrorHandling;
using LORVENIA.Common.ErrorHandling.StationsError;
using LORVENIA.Common.Exceptions;
using LORVENIA.Dal;
using LORVENIA.Dal.Enums;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace LORVENIA.Bll.Features.Exam.GetById;

/// <summary>
/// Обработчик запроса на получение ИС-9 по id.
/// </summary>
/// <param name="db">Контекст базы данных.</param>
/// <param name="logger">Служба логирования.</param>
public sealed class GetExamByIdHandler(Is9DbContext db, ILogger<GetExamByIdHandler> logger) :
    IRequestHandler<GetExamByIdQuery, ExamByIdDto>
{
    public async Task<ExamByIdDto> Handle(GetExamByIdQuery request, CancellationToken ct)
    {
        // The projection is translated into SQL, so the counts are computed by the database.
        // Eligible participants are those with audio and no status, or with status None. The
        // remaining figure subtracts distinct participant ids across expertise packages: 10
        // eligible and 4 packaged gives 6.
        var dto = await db.Exams
            .AsNoTracking()
            .Where(e => e.Id == request.ExamId)
            .Select(e => new ExamByIdDto(
                e.Id,
                e.Ppe,
                e.ExamDate,
                e.Participants.Count,
                e.Participants.Count(p => (p.HasAudio && p.Status == null) || p.Status == ParticipantStatus.None),
                e.Participants.Count(p => (p.HasAudio && p.Status == null) || p.Status == ParticipantStatus.None)
                    - e.ExpertisePackages.SelectMany(x => x.Participants).Select(p => p.Id).Distinct().Count(),
                (int)e.ExamStatus
            ))
            .FirstOrDefaultAsync(ct);

        // FirstOrDefaultAsync yields null only when no exam has this id.
        if (dto is null)
        {
            logger.LogError("Дата ИС-9 {examId} не найдена.", request.ExamId);
            throw ErrorRegistry.Management.Exam.NotFound.Throw<NotFoundException>();
        }

        return dto;
    }
}
