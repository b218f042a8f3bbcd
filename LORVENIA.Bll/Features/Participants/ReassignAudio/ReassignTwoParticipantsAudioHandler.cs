/*
 * Swaps or clears the recorded audio of exactly two participants of one exam by moving their .ogg
 * files, which are named by GlobalId, inside the exam's audio folder, and carries the answer
 * metadata along with each file. Handle first checks the pair against the database, then stages
 * existing files under tmp_ names. For each item it then moves a staged file onto the target's
 * name or clears the target. Leftover staged files are then removed, HasAudio is reset from what
 * is on disk, and the tracked entities are saved once at the end. When every item keeps its
 * current GlobalId, no file or row is touched and the current states are returned.
 */
#nullable enable
using LORVENIA.Bll.Features.Participants.ReassignAudio;
using LORVENIA.Common.Dal.Entities;
using LORVENIA.Common.ErrorHandling;
using LORVENIA.Common.Exceptions;
using LORVENIA.Common.Services.Paths;
using LORVENIA.Dal;
using LORVENIA.Dal.Models;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace LORVENIA.Bll.Features.Participants.ReassignAudio;

public sealed class ReassignTwoParticipantsAudioHandler(
    Is9DbContext db,
    IPathService paths,
    ILogger<ReassignTwoParticipantsAudioHandler> logger
) : IRequestHandler<ReassignTwoParticipantsAudioCommand, ReassignTwoParticipantsAudioResult>
{
    private readonly Is9DbContext _db = db;
    private readonly IPathService _paths = paths;
    private readonly ILogger<ReassignTwoParticipantsAudioHandler> _logger = logger;

    public async Task<ReassignTwoParticipantsAudioResult> Handle(ReassignTwoParticipantsAudioCommand request, CancellationToken ct)
    {
        // The count check comes first, so the later indexing of Items[0] and Items[1] is in range.
        if (request.Items == null || request.Items.Count != 2)
        {
            _logger.LogWarning("Должно быть передано ровно два участника. Передано: {count}", request.Items?.Count ?? 0);
            throw StationsError.ErrorRegistry.Common.System.ValidationError.Throw<ValidationException>("Должно быть передано ровно два участника.");
        }

        var ids = request.Items.Select(i => i.ParticipantId).ToArray();

        var participants = await _db.Participants
            .Where(p => ids.Contains(p.Id))
            .ToListAsync(ct);

        // If both items carry the same ParticipantId, the query yields one row, so this branch is
        // taken with an empty not-found list.
        if (participants.Count != 2)
        {
            var found = participants.Select(p => p.Id).ToHashSet();
            var notFound = ids.Where(id => !found.Contains(id)).ToArray();
            _logger.LogWarning("Не найдены участники: {participants}.", string.Join(", ", notFound));
            throw StationsError.ErrorRegistry.Management.Participant.ParticipantsNotFound.Throw<NotFoundException>(string.Join(", ", notFound));
        }

        var pById = participants.ToDictionary(p => p.Id);
        // Participants are looked up by id rather than taken in query order, so p1 and p2 follow
        // the order of request.Items.
        var p1 = pById[request.Items[0].ParticipantId];
        var p2 = pById[request.Items[1].ParticipantId];

        if (p1.ExamId != request.ExamId || p2.ExamId != request.ExamId)
        {
            _logger.LogWarning(
                "Оба участника должны принадлежать указанной дате ИС-9. Участник1: {p1}, участник2: {p2}",
                p1.Id.ToString(),
                p2.Id.ToString()
            );
            throw StationsError.ErrorRegistry.Management.Participant.InvalidDate.Throw<ConflictException>();
        }

        var folder = _paths.GetExamAudioFolder(request.ExamId);
        // A null NewGlobalId always counts as a change, since it means clearing. File work is
        // skipped only when both items name their own current GlobalId.
        var needFileOps = request.Items.Any(i =>
        {
            var current = pById[i.ParticipantId];
            return i.NewGlobalId is null || i.NewGlobalId.Value != current.GlobalId;
        });

        if (!needFileOps)
        {
            // Nothing is changed or saved on this path, and both counts are zero.
            var stateOnly = participants
                .Select(p => new ParticipantHasAudioState(
                    p.Id, p.GlobalId, p.HasAudio, p.IsAudioReplaced, p.Auditory))
                .ToList();

            return new ReassignTwoParticipantsAudioResult(
                request.ExamId,
                0,
                0,
                [],
                stateOnly
            );
        }

        // Every existing file is first renamed to tmp_<GlobalId>.ogg. Without this, a swap would
        // overwrite the second file before it was read. Participants without a file get no tmp
        // copy; a tmp file left by an interrupted run is replaced.
        foreach (var p in participants)
        {
            var originalPath = Path.Combine(folder, $"{p.GlobalId}.ogg");

            if (!File.Exists(originalPath))
                continue;

            var tmpPath = Path.Combine(folder, $"tmp_{p.GlobalId}.ogg");
            File.Copy(originalPath, tmpPath, true);
            File.Delete(originalPath);
        }

        // Metadata is captured under the GlobalId of the file it belongs to, before any item
        // overwrites the entities, so it can follow the file to its new owner. ToDictionary throws
        // if both participants share a GlobalId.
        var snapshots = participants.ToDictionary(
            p => p.GlobalId,
            p => new MetaSnapshot
            {
                HasAudio = p.HasAudio,
                AnswerStartedAt = p.AnswerStartedAt,
                AnswerFinishedAt = p.AnswerFinishedAt,
                AnswerLength = p.AnswerLength,
                AnswerExportedAt = p.AnswerExportedAt,
                Class = p.Class,
                Auditory = p.Auditory
            }
        );

        int updatedCount = 0, clearedCount = 0;
        var missingSources = new List<Guid>();

        // For example, p1 has GlobalId A and p2 has B, and the items ask for p1←B and p2←A. After
        // staging there are tmp_A and tmp_B. Item one moves tmp_B to A.ogg and applies B's
        // snapshot to p1, then item two moves tmp_A to B.ogg, giving AssignedCount 2.
        foreach (var item in request.Items)
        {
            var target = pById[item.ParticipantId];
            var targetPath = Path.Combine(folder, $"{target.GlobalId}.ogg");

            if (item.NewGlobalId is null)
            {
                if (File.Exists(targetPath))
                {
                    File.Delete(targetPath);
                }

                ClearMeta(target);
                clearedCount++;
                continue;
            }

            var newGlobal = item.NewGlobalId.Value;
            var sourceTmp = Path.Combine(folder, $"tmp_{newGlobal}.ogg");

            // The source is missing when that GlobalId had no staged file, or when the other item
            // already moved the same tmp file. The target is then cleared but not counted in
            // clearedCount.
            if (!File.Exists(sourceTmp))
            {
                missingSources.Add(target.Id);

                if (File.Exists(targetPath))
                {
                    File.Delete(targetPath);
                }

                ClearMeta(target);
                continue;
            }

            File.Move(sourceTmp, targetPath, overwrite: true);

            updatedCount++;

            if (snapshots.TryGetValue(newGlobal, out var snap))
            {
                ApplyMeta(snap, target);
            }
            else
            {
                // A tmp file exists for a GlobalId outside the pair, so only HasAudio is set and
                // the rest of the target's metadata stays as it was.
                target.HasAudio = true;
            }
        }

        // Removes tmp files that no item consumed. Deletion errors are swallowed, so the database
        // update still runs.
        foreach (var p in participants)
        {
            var tmpLeft = Path.Combine(folder, $"tmp_{p.GlobalId}.ogg");

            if (File.Exists(tmpLeft))
            {
                try
                {
                    File.Delete(tmpLeft);
                }
                catch {}
            }
        }

        // The disk decides the final HasAudio, and both participants are marked replaced,
        // including cleared ones.
        foreach (var p in participants)
        {
            var exists = File.Exists(Path.Combine(folder, $"{p.GlobalId}.ogg"));

            if (p.HasAudio != exists)
            {
                p.HasAudio = exists;
            }

            p.IsAudioReplaced = true;
        }

        // The participants loaded above are tracked by the context, so the in-place changes are
        // what gets saved.
        await _db.SaveChangesAsync(ct);

        var postStates = participants
            .Select(p => new ParticipantHasAudioState(
                p.Id, p.GlobalId, p.HasAudio, p.IsAudioReplaced, p.Auditory))
            .ToList();

        return new ReassignTwoParticipantsAudioResult(
            request.ExamId,
            AssignedCount: updatedCount,
            ClearedCount: clearedCount,
            MissingSourceParticipants: [.. missingSources.Distinct()],
            FinalStates: postStates
        );

        // Copies a snapshot onto the file's new owner. HasAudio is set to true because a file was
        // just moved into place.
        static void ApplyMeta(MetaSnapshot src, Participant to)
        {
            to.HasAudio = true;
            to.AnswerStartedAt = src.AnswerStartedAt;
            to.AnswerFinishedAt = src.AnswerFinishedAt;
            to.AnswerLength = src.AnswerLength is null ? (int?)null : (int?)src.AnswerLength.Value;
            to.AnswerExportedAt = src.AnswerExportedAt;
            to.Class = src.Class;
            to.Auditory = src.Auditory;
        }

        // Resets the audio-related fields of a participant left without a file.
        static void ClearMeta(Participant p)
        {
            p.HasAudio = false;
            p.AnswerStartedAt = null;
            p.AnswerFinishedAt = null;
            p.AnswerLength = null;
            p.AnswerExportedAt = null;
            p.Class = null;
            p.Auditory = null;
        }
    }

    /// <summary>
    /// Holds one participant's metadata as it was before reassignment, stored under that
    /// participant's GlobalId in Handle.
    /// </summary>
    private sealed class MetaSnapshot
    {
        public bool HasAudio { get; set; }
        public DateTime? AnswerStartedAt { get; set; }
        public DateTime? AnswerFinishedAt { get; set; }
        public double? AnswerLength { get; set; }
        public DateTime? AnswerExportedAt { get; set; }
        public string? Class { get; set; }
        public string? Auditory { get; set; }
    }
}
