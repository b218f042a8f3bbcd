/*
 * Closes a participant's answer. Every open slice the participant has on the exam's active
 * streaming recordings gets an end offset from a single live duration snapshot, and AnswerEndMs
 * becomes the latest of those ends. A participant that does not belong to the exam raises
 * KeyNotFoundException.
 */
using LORVENIA.Bll.Services.Recording;
using LORVENIA.Dal;
using LORVENIA.Dal.Models;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace LORVENIA.Bll.Features.Participants.MarkParticipantEnd;

public sealed class MarkParticipantEndHandler(
    Is9DbContext db,
    IStreamingRecordingDurationProvider durationProvider
) : IRequestHandler<MarkParticipantEndCommand>
{
    public async Task Handle(MarkParticipantEndCommand r, CancellationToken ct)
    {
        var participant = await db.Participants
            .AsTracking()
            .FirstOrDefaultAsync(
                x => x.Id == r.ParticipantId && x.ExamId == r.ExamId,
                ct
            )
            ?? throw new KeyNotFoundException("Participant not found for exam");

        // AnswerEndMs is cleared first, so it is saved as null, not left at an older value, when
        // there is no active stream or no open slice.
        participant.AnswerEndMs = null;

        var activeStreams = await db.StreamingRecordings
            .AsNoTracking()
            .Include(x => x.DeviceInfo)
            .Where(x => x.ExamId == r.ExamId && x.IsActive)
            .ToListAsync(ct);

        if (activeStreams.Count == 0)
        {
            await db.SaveChangesAsync(ct);
            return;
        }

        var activeStreamIds = activeStreams.Select(x => x.Id).ToList();
        var openSlices = await db.ParticipantStreamingSlices
            .AsTracking()
            .Where(s => s.ExamId == r.ExamId
                        && s.ParticipantId == r.ParticipantId
                        && activeStreamIds.Contains(s.StreamingRecordingId)
                        && s.EndOffsetMs == null)
            .ToListAsync(ct);

        if (openSlices.Count == 0)
        {
            await db.SaveChangesAsync(ct);
            return;
        }

        // The snapshot is taken once, so all slices close against the same moment.
        var runningSnapshot = await durationProvider.GetActiveDurationsMsSnapshotAsync(r.ExamId, activeStreams, ct);

        long participantAnswerEndMs = 0;
        foreach (var slice in openSlices)
        {
            // A recording missing from the snapshot, or one reporting an offset before the slice
            // start, closes at the start offset, giving a zero-length slice, so EndOffsetMs is
            // never below StartOffsetMs.
            if (!runningSnapshot.TryGetValue(slice.StreamingRecordingId, out var liveOffset))
            {
                liveOffset = slice.StartOffsetMs;
            }

            if (liveOffset < slice.StartOffsetMs)
            {
                liveOffset = slice.StartOffsetMs;
            }

            slice.EndOffsetMs = liveOffset;
            // Example: open slices closed at 12000 and 15500 ms give AnswerEndMs = 15500.
            if (liveOffset > participantAnswerEndMs)
            {
                participantAnswerEndMs = liveOffset;
            }
        }

        participant.AnswerEndMs = participantAnswerEndMs;

        await db.SaveChangesAsync(ct);
        return;
    }
}
