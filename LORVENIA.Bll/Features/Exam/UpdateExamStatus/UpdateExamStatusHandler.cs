/*
 * Re-evaluates whether a stored exam may be published, based on its participants, and saves the
 * result. The handler loads the exam as a tracked entity and throws not-found if it is absent. It
 * then runs a separate read-only query that checks every participant against two rules. The
 * outcome sets the exam to ReadyToPublish or back to Setup, and the change is persisted.
 */
using LORVENIA.Common.ErrorHandling;
using LORVENIA.Common.ErrorHandling.StationsError;
using LORVENIA.Common.Exceptions;
using LORVENIA.Common.Extensions;
using LORVENIA.Dal;
using LORVENIA.Dal.Enums;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace LORVENIA.Bll.Features.Exam.UpdateExamStatus;

public sealed class UpdateExamStatusHandler(Is9DbContext db, ILogger<UpdateExamStatusHandler> logger)
    : IRequestHandler<UpdateExamStatusCommand, ExamStatus>
{
    public async Task<ExamStatus> Handle(UpdateExamStatusCommand request, CancellationToken ct)
    {
        var exam = await db.Exams
            .FirstOrDefaultAsync(e => e.Id == request.ExamId, ct);
        
        // The not-found exception goes through the error registry. Logging happens first so the
        // missing Id is recorded.
        if (exam == null)
        {
            logger.LogWarning("Не найден экзамен с идентификатором {examId}", request.ExamId);
            throw ErrorRegistry.Management.Exam.NotFound.Throw<NotFoundException>();
        }
        
        // Since the exam is known to exist, AnyAsync is true only when both All conditions hold
        // for its participants. With && binding tighter than ||, each participant needs an
        // Auditory, or a non-null Status other than CompletedNoScan. Each also needs HasAudio or a
        // non-null Status. An exam with no participants passes, because All is true on an empty
        // set. Example: Auditory null and Status CompletedNoScan fails the first rule, so the exam
        // becomes Setup.
        bool isExamValid = await db.Exams.AsNoTracking()
            .Where(e => e.Id == request.ExamId)
            .Where(e => e.Participants.All(p =>
                p.Auditory != null ||
                p.Status != null &&
                p.Status != ParticipantStatus.CompletedNoScan))
            .Where(e => e.Participants.All(p =>
                p.HasAudio ||
                p.Status != null))
            .AnyAsync(cancellationToken: ct);
        logger.LogInformation("Возможно ли изменение статуса экзамена: {isExamValid}", isExamValid.ToString());
        // The status is always overwritten, so a ReadyToPublish exam drops back to Setup once it
        // no longer passes.
        exam.ExamStatus = isExamValid ? ExamStatus.ReadyToPublish : ExamStatus.Setup;
        await db.SaveChangesAsync(ct);
        
        return exam.ExamStatus;
    }
}
