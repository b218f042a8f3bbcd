/*
 * Stores an uploaded answer recording and its timing for a participant. The handler throws if the
 * participant is missing, writes the upload as "{Id}.ogg" in the exam's audio folder, derives the
 * finish time and length from the optional timing inputs, and saves HasAudio along with the timing
 * fields.
 */
using LORVENIA.Common.Services.Paths;
using LORVENIA.Dal;
using LORVENIA.Dal.Models;
using MediatR;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace LORVENIA.Bll.Features.Participants.UploadAudio;

public sealed record UploadParticipantAudioCommand(
    Guid ParticipantId,
    IFormFile AudioFile,
    DateTime? StartedAt,
    DateTime? FinishedAt,
    int? DurationSeconds) : IRequest<Unit>;

public sealed class UploadParticipantAudioHandler : IRequestHandler<UploadParticipantAudioCommand, Unit>
{
    private readonly Is9DbContext _db;
    private readonly IPathService _pathService;

    public UploadParticipantAudioHandler(Is9DbContext db, IPathService pathService)
    {
        _db = db;
        _pathService = pathService;
    }

    public async Task<Unit> Handle(UploadParticipantAudioCommand req, CancellationToken ct)
    {
        var participant = await _db.Participants.FirstOrDefaultAsync(x => x.Id == req.ParticipantId, ct)
                          ?? throw new InvalidOperationException($"Участник {req.ParticipantId} не найден");

        var examFolder = _pathService.GetExamAudioFolder(participant.ExamId);
        var filePath = Path.Combine(examFolder, $"{participant.Id}.ogg");

        // File.Create overwrites any existing file. The file is written before the database save,
        // so it stays on disk even if that save fails.
        await using (var input = req.AudioFile.OpenReadStream())
        await using (var fs = System.IO.File.Create(filePath))
        {
            await input.CopyToAsync(fs, ct);
        }

        var started = req.StartedAt;
        var finished = req.FinishedAt;

        // For example, StartedAt 10:00:00 with no FinishedAt and DurationSeconds 90 gives a finish
        // time of 10:01:30.
        if (started is not null && finished is null && req.DurationSeconds is > 0)
            finished = started.Value.AddSeconds(req.DurationSeconds.Value);

        // When both times are known, their span overrides DurationSeconds. Otherwise
        // DurationSeconds is used as given and may be null.
        var length = (started is not null && finished is not null)
            ? (finished.Value - started.Value).TotalSeconds
            : (double?)req.DurationSeconds;

        participant.HasAudio = true;
        participant.AnswerStartedAt = started;
        participant.AnswerFinishedAt = finished;
        // A null, zero or negative length leaves AnswerLength as it was. Fractions are truncated,
        // so 90.7 becomes 90.
        if (length is > 0)
            participant.AnswerLength = (int)length.Value;

        await _db.SaveChangesAsync(ct);
        return Unit.Value;
    }
}
