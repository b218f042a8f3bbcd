/*
 * When the reviewer leaves, finds the one participant whose check has started and is in progress.
 * It adds the seconds elapsed since CheckStarted to that participant's review time and resets the
 * status to NotStarted.
 */
using LORVENIA.Common.ErrorHandling.StationsError;
using LORVENIA.Common.ErrorHandling;
using LORVENIA.Dal;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using MediatR;
using LORVENIA.Common.Exceptions;
using LORVENIA.Dal.Enums;

namespace LORVENIA.Bll.Features.ParticipantMark.SaveOnExit;

public class SaveOnExitParticipantMarksHandler(
    Is9DbContext dbContext,
    ILogger<SaveOnExitParticipantMarksHandler> logger) : IRequestHandler<SaveOnExitParticipantMarksCommand>
{
    public async Task Handle(SaveOnExitParticipantMarksCommand command, CancellationToken cancellationToken)
    {
        // SingleOrDefaultAsync throws if more than one participant matches; no match leads to the
        // not-found error.
        var participant = await dbContext.Participants.SingleOrDefaultAsync(p =>
            p.CheckStarted != default && p.WorkStatus == ParticipantWorkStatus.InProgress, cancellationToken);
        
        if (participant is null)
        {
            logger.LogInformation("Не найден участник");
            throw ErrorRegistry.Expertise.Participant.NotFound.Throw<NotFoundException>();
        }

        var now = DateTimeOffset.UtcNow;
        var timeNow = now.ToUnixTimeSeconds();

        // CheckStarted is read as UTC whatever its stored Kind, so the result is comparable with
        // UTC now. For example, a start at 10:00:00 and a now of 10:05:30 add 330 seconds.
        var timeStart = new DateTimeOffset(DateTime.SpecifyKind(participant.CheckStarted!.Value, DateTimeKind.Utc))
            .ToUnixTimeSeconds();

        // Starts a null total at zero, because adding to null would leave it null.
        participant.ReviewTimeSeconds ??= 0;
        participant.ReviewTimeSeconds += (int)(timeNow - timeStart);

        participant.WorkStatus = ParticipantWorkStatus.NotStarted;

        await dbContext.SaveChangesAsync(cancellationToken);
    }
}
