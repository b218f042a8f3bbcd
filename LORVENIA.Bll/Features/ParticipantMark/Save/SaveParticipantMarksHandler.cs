/*
 * Records a finished review for one participant. It loads the participant with its marks, then
 * sets the variant, the Completed status, the UTC completion time and the review seconds. It
 * updates each submitted mark in place when one exists for the same criterion and adds it
 * otherwise. All changes go to the database in a single SaveChangesAsync call.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using MediatR;
using LORVENIA.Common.ErrorHandling.StationsError;
using LORVENIA.Common.ErrorHandling;
using LORVENIA.Dal;
using LORVENIA.Common.Exceptions;
using LORVENIA.Dal.Enums;
using LORVENIA.Dal.Models;

namespace LORVENIA.Bll.Features.ParticipantMark.Save;

public class SaveParticipantMarksHandler(Is9DbContext dbContext, ILogger<SaveParticipantMarksHandler> logger)
    : IRequestHandler<SaveParticipantMarksCommand>
{
    public async Task Handle(SaveParticipantMarksCommand command, CancellationToken cancellationToken)
    {
        // Marks are loaded here so that the loop below can match existing criteria in memory
        // instead of inserting a second mark for the same criterion.
        var participant = await dbContext.Participants
            .Include(p => p.Marks)
            .FirstOrDefaultAsync(p => p.Id == command.ParticipantId, cancellationToken);

        if (participant == null)
        {
            logger.LogWarning("Участник с Id {participantId} не найден.", command.ParticipantId);
            throw ErrorRegistry.Expertise.Participant.NotFound.Throw<NotFoundException>();
        }

        participant.VariantId = command.VariantId;
        participant.WorkStatus = ParticipantWorkStatus.Completed;
        participant.CheckCompleted = DateTime.UtcNow;
        // Overwrites, rather than adds to, any seconds accumulated earlier, for example by the
        // on-exit handler.
        participant.ReviewTimeSeconds = command.ReviewTime;

        foreach (var markDto in command.Marks)
        {
            // If the command lists the same CriteriaId twice, the second entry finds the mark the
            // first one just added and overwrites it, so the last value wins. Existing marks for
            // criteria not in the command stay unchanged.
            var existingMark = participant.Marks.FirstOrDefault(m => m.CriteriaId == markDto.CriteriaId);
        
            if (existingMark != null)
            {
                existingMark.Value = markDto.Value;
            }
            else
            {
                participant.Marks.Add(new LORVENIA.Dal.Models.ParticipantMark
                {
                    Id = Guid.NewGuid(),
                    CriteriaId = markDto.CriteriaId,
                    ParticipantId = participant.Id,
                    Value = markDto.Value
                });
            }
        }
        await dbContext.SaveChangesAsync(cancellationToken);
    }
}
