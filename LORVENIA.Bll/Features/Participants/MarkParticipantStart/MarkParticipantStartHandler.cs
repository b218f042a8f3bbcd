/*
 * Starts a participant's answer. It loads the exam's active streaming recordings, takes one live
 * duration snapshot, sets AnswerStartMs to the largest offset in that snapshot, and opens a new
 * slice on each recording at that recording's own offset. With no active recording, it only stores
 * AnswerStartMs = 0 and AnswerEndMs = null. A participant that does not belong to the exam raises
 * KeyNotFoundException.
 */
using LORVENIA.Bll.Services.Recording;
using LORVENIA.Dal;
using LORVENIA.Dal.Models;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace LORVENIA.Bll.Features.Participants.MarkParticipantStart;

public sealed class MarkParticipantStartHandler(
    Is9DbContext db,
    IStreamingRecordingDurationProvider durationProvider
) : IRequestHandler<MarkParticipantStartCommand, Unit>
{
    public async Task<Unit> Handle(MarkParticipantStartCommand r, CancellationToken ct)
    {
        var participant = await db.Participants.FirstOrDefaultAsync(
            x => x.Id == r.ParticipantId && x.ExamId == r.ExamId,
            ct
        )
            ?? throw new KeyNotFoundException("Participant not found for exam");

        var activeRecordings = await db.StreamingRecordings
            .AsNoTracking()
            .Include(x => x.DeviceInfo)
            .Where(x => x.ExamId == r.ExamId && x.IsActive)
            .Select(x => new StreamingRecording
            {
                Id = x.Id,
                ExamId = x.ExamId,
                DeviceInfoId = x.DeviceInfoId,
                DeviceInfo = x.DeviceInfo,
                RecordingStartOffset = x.RecordingStartOffset
            })
            .ToListAsync(ct);

        if (activeRecordings.Count == 0)
        {
            participant.AnswerStartMs = 0;
            participant.AnswerEndMs = null;
            await db.SaveChangesAsync(ct);
            return Unit.Value;
        }

        var runningSnapshot = await durationProvider.GetActiveDurationsMsSnapshotAsync(r.ExamId, activeRecordings, ct);
        // Example: a snapshot {A: 4000, B: 4200} gives AnswerStartMs = 4200, and an empty snapshot
        // gives 0.
        var sharedStartOffset = runningSnapshot.Count == 0 ? 0 : runningSnapshot.Values.Max();

        participant.AnswerStartMs = sharedStartOffset;
        participant.AnswerEndMs = null;

        var slices = new List<ParticipantStreamingSlice>(activeRecordings.Count);
        foreach (var recording in activeRecordings)
        {
            // Each slice starts at its own recording's offset, not at the shared maximum. A
            // recording missing from the snapshot starts at 0, and a negative offset is clamped to
            // 0.
            var startOffset = runningSnapshot.TryGetValue(recording.Id, out var liveOffset) ? liveOffset : 0L;
            if (startOffset < 0)
            {
                startOffset = 0;
            }

            // Slices already open for this participant are not touched, and every call adds a
            // fresh set.
            slices.Add(new ParticipantStreamingSlice
            {
                Id = Guid.NewGuid(),
                ExamId = r.ExamId,
                ParticipantId = r.ParticipantId,
                StreamingRecordingId = recording.Id,
                StartOffsetMs = startOffset,
                EndOffsetMs = null,
                IsRecovered = false
            });
        }

        // The new slices and the participant's changed offsets are written together by the single
        // SaveChangesAsync below.
        db.ParticipantStreamingSlices.AddRange(slices);

        await db.SaveChangesAsync(ct);
        return Unit.Value;
    }
}
