/*
 * Confirms a staged audio import for one exam by moving `.ogg` files from the exam's temporary
 * import folder into its audio folder, file by file. Each file name must parse as a GUID and match
 * the `GlobalId` of a participant in that exam. The user's per-participant choices decide whether
 * an existing recording is replaced or the staged copy is discarded. Data from an optional
 * manifest is copied onto each participant that received audio. After saving, the temp folder is
 * removed, and the exam is marked `AudioDownloaded` once every participant passes the readiness
 * check.
 */
using System.Text.Json;
using LORVENIA.Common.ErrorHandling;
using LORVENIA.Common.ErrorHandling.StationsError;
using LORVENIA.Common.Exceptions;
using LORVENIA.Common.Services.Paths;
using LORVENIA.Dal;
using LORVENIA.Dal.Enums;
using LORVENIA.Dal.Models;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace LORVENIA.Bll.Features.Exam.ConfirmExamAudioImport;

/// <summary>
/// MediatR handler for `ConfirmExamAudioImportCommand`, which returns counts of imported,
/// overwritten and discarded files plus the requested participant ids that had no staged file.
/// </summary>
public sealed class ConfirmExamAudioImportHandler(
    Is9DbContext db,
    IPathService pathService,
    ILogger<ConfirmExamAudioImportHandler> logger) : IRequestHandler<ConfirmExamAudioImportCommand, ConfirmExamAudioImportResult> {
    private Is9DbContext db = db;
    private IPathService pathService = pathService;
    private ILogger<ConfirmExamAudioImportHandler> logger = logger;

    /// <summary>
    /// Throws on an empty item list, an unknown exam or a missing temp folder, and nothing is moved
    /// before those checks pass.
    /// </summary>
    public async Task<ConfirmExamAudioImportResult> Handle(ConfirmExamAudioImportCommand request, CancellationToken ct) {
        if (request.Items == null || request.Items.Count == 0) {
            logger.LogWarning("Список подтверждений пуст.");
            throw ErrorRegistry.Common.System.ValidationError.Throw<ValidationException>("Список подтверждений пуст.");
        }

        var exam = await db.Exams
            .AsTracking()
            .FirstOrDefaultAsync(x => x.Id == request.ExamId, ct);

        if (exam == null) {
            logger.LogWarning("Дата ИС-9 для экзамена с идентификатором {ExamId} не найдена.", request.ExamId);
            throw ErrorRegistry.Management.Exam.NotFound.Throw<NotFoundException>();
        }

        // Maps participant `Id` to the user's overwrite choice; `ToDictionary` throws if the same
        // `ParticipantId` appears twice.
        var uiMap = request.Items.ToDictionary(
            i => i.ParticipantId,
            i => i.IsOverwriteRequired
        );

        var destinationRootFolder = pathService.GetExamAudioFolder(exam.Id);
        var tempFolderPath = pathService.GetTempExamImportFolder(exam.Id);

        if (!Directory.Exists(tempFolderPath)) {
            logger.LogWarning("Временная папка не найдена. Нет активного импорта для подтверждения. Путь к папке ожидаемый: {tempFolder}", tempFolderPath);
            throw ErrorRegistry.Common.System.TempFolderNotFound.Throw<NotFoundException>();
        }

        Directory.CreateDirectory(destinationRootFolder);

        // Keys are bare file names compared case-insensitively, so `A.ogg` and `a.ogg` would
        // collide and throw; subfolders are ignored.
        var tempFiles = Directory
            .EnumerateFiles(tempFolderPath, "*.ogg", SearchOption.TopDirectoryOnly)
            .ToDictionary(
                path => Path.GetFileNameWithoutExtension(path),
                path => path,
                StringComparer.OrdinalIgnoreCase
            );

        // Names that are not GUIDs are dropped here, so their files are never moved and vanish
        // when the temp folder is deleted.
        var tempGlobalIds = tempFiles.Keys
            .Select(s => Guid.TryParse(s, out var g) ? g : Guid.Empty)
            .Where(g => g != Guid.Empty)
            .ToArray();

        var candidates = await db.Participants
            .Where(p => p.ExamId == exam.Id && tempGlobalIds.Contains(p.GlobalId))
            .ToListAsync(ct);

        var byId = candidates.ToDictionary(p => p.Id);
        var byGlobal = candidates.ToDictionary(p => p.GlobalId);

        var metaPath = pathService.GetTempExamImportManifestPath(exam.Id);
        Dictionary<Guid, MetaSnapshot>? metaMap = null;
        // The manifest is optional; without it only `HasAudio` is set on imported participants.
        if (File.Exists(metaPath)) {
            var metaJson = await File.ReadAllTextAsync(metaPath, ct);
            metaMap = JsonSerializer.Deserialize<Dictionary<Guid, MetaSnapshot>>(metaJson);
        }

        var imported = 0;
        var overwritten = 0;
        var deletedByUser = 0;
        var missing = new List<Guid>();

        foreach (var p in candidates) {
            var fileName = $"{p.GlobalId}.ogg";
            var sourcePath = Path.Combine(tempFolderPath, fileName);
            var destPath = Path.Combine(destinationRootFolder, fileName);

            // Checked before any move, so it reflects audio that existed prior to this import.
            var hadAudioOnDisk = File.Exists(destPath);

            if (!File.Exists(sourcePath)) continue;

            // A participant listed by the user with existing audio is overwritten only on explicit
            // consent; otherwise the staged file is deleted. Unlisted participants never replace
            // existing audio but still get new audio, and a discarded file counts in
            // `deletedByUser` either way.
            if (uiMap.TryGetValue(p.Id, out var allowOverwrite)) {
                if (hadAudioOnDisk) {
                    if (allowOverwrite) {
                        File.Copy(sourcePath, destPath, overwrite: true);
                        File.Delete(sourcePath);
                        overwritten++;
                        ApplyAudioFlagsAndMeta(p, metaMap);
                    }
                    else {
                        File.Delete(sourcePath);
                        deletedByUser++;
                    }
                }
                else {
                    File.Move(sourcePath, destPath);
                    imported++;
                    ApplyAudioFlagsAndMeta(p, metaMap);
                }
            }
            else {
                if (hadAudioOnDisk) {
                    File.Delete(sourcePath);
                    deletedByUser++;
                }
                else {
                    File.Move(sourcePath, destPath);
                    imported++;
                    ApplyAudioFlagsAndMeta(p, metaMap);
                }
            }
        }

        // Despite the variable name, these keys are participant `Id` values; any that matched no
        // staged file are reported as missing.
        foreach (var gid in uiMap.Keys) {
            if (!byId.ContainsKey(gid))
                missing.Add(gid);
        }

        await db.SaveChangesAsync(ct);

        // The temp folder is deleted only after the flags are saved.
        Directory.Delete(tempFolderPath, recursive: true);

        // Runs after the first save so the updated `HasAudio` flags are visible. Each participant
        // must have an auditory or a non-null status other than `Removed`, and must have audio or
        // any status.
        var allAudioReady = await db.Exams
            .AsNoTracking()
            .Where(e => e.Id == request.ExamId)
            .Where(e => e.Participants.All(p => p.Auditory != null || (p.Status != null && p.Status != ParticipantStatus.Removed)))
            .Where(e => e.Participants.All(p => p.HasAudio || p.Status != null))
            .AnyAsync(ct);

        if (allAudioReady) {
            // `exam` was loaded with tracking, so this assignment is persisted by the second save.
            exam.ExamStatus = ExamStatus.AudioDownloaded;
            await db.SaveChangesAsync(ct);
        }

        return new ConfirmExamAudioImportResult(
            exam.Id,
            imported,
            overwritten,
            deletedByUser,
            missing
        );
    }


    /// <summary>
    /// Shape of one manifest entry keyed by participant `GlobalId`; with default serializer options
    /// JSON property names must match these names exactly, including case.
    /// </summary>
    private sealed class MetaSnapshot {
        public string? Class {
            get;
            set;
        }

        public string? Auditory {
            get;
            set;
        }

        public DateTime? AnswerStartedAt {
            get;
            set;
        }

        public DateTime? AnswerFinishedAt {
            get;
            set;
        }

        public double? AnswerLengthSeconds {
            get;
            set;
        }

        public DateTime? ExportedAt {
            get;
            set;
        }
    }


    /// <summary>
    /// Marks the participant as having audio even when the manifest has no entry for it.
    /// </summary>
    private static void ApplyAudioFlagsAndMeta(Participant p, Dictionary<Guid, MetaSnapshot>? meta) {
        p.HasAudio = true;

        if (meta != null && meta.TryGetValue(p.GlobalId, out var m)) {
            // Timestamps are overwritten unconditionally, so a null in the manifest clears an
            // existing value.
            p.AnswerStartedAt = m.AnswerStartedAt;
            p.AnswerFinishedAt = m.AnswerFinishedAt;
            p.AnswerExportedAt = m.ExportedAt;

            // An existing class is kept; the manifest only fills a gap.
            if (p.Class == null && m.Class != null) {
                p.Class = m.Class;
            }

            // A non-numeric auditory such as `"12a"` is ignored and the current value kept.
            if (!string.IsNullOrEmpty(m.Auditory) && int.TryParse(m.Auditory, out var auditory)) {
                p.Auditory = auditory;
            }

            // Manifest length wins; otherwise start 10:00:00 and finish 10:02:30 give 150 seconds.
            // The cast truncates, so 149.7 becomes 149.
            var length = m.AnswerLengthSeconds ?? TryCalcLength(p.AnswerStartedAt, p.AnswerFinishedAt);
            p.AnswerLength = length.HasValue ? (int)length.Value : p.AnswerLength;

            p.AnswerExportedAt = m.ExportedAt ?? p.AnswerExportedAt;

            // Reset only when a manifest entry exists.
            p.IsAudioReplaced = false;
        }
    }

    /// <summary>
    /// Returns null unless both times are present; a finish before the start yields a negative
    /// length.
    /// </summary>
    private static double? TryCalcLength(DateTime? start, DateTime? end)
        => start.HasValue && end.HasValue ? (end.Value - start.Value).TotalSeconds : null;
}
