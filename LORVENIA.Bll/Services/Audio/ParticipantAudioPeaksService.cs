/*
 * Builds waveform peak data for participant audio files and stores it in ParticipantAudio rows.
 * The folder method matches top-level .ogg files named by a Guid to one exam's participants by
 * GlobalId. It skips rows whose stored peaks still match the file, then splits the rest into
 * batches of 50 and computes each batch in parallel through IAudioPeaksComputer. Each batch writes
 * its results into the shared tracked entities and saves under one gate, so the single DbContext
 * serves one batch at a time. Two smaller methods recompute one stored row, or compute peaks for a
 * file without saving.
 */
using LORVENIA.Common.Services.Audio;
using LORVENIA.Dal;
using LORVENIA.Dal.Enums;
using LORVENIA.Dal.Models;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace LORVENIA.Bll.Services.Audio
{
    /// <summary>
    /// One instance holds one DbContext and one save gate, which every batch of a call shares, as
    /// do any calls made on the same instance.
    /// </summary>
    public sealed class ParticipantAudioPeaksService : IParticipantAudioPeaksService
    {
        private readonly Is9DbContext _db;
        private readonly IAudioPeaksComputer _peaksComputer;
        private readonly ILogger<ParticipantAudioPeaksService> _logger;

        /// <summary>
        /// Both the number of peaks requested and the value the skip check expects, so changing it
        /// makes every stored row look stale on the next run.
        /// </summary>
        private const int DefaultSamples = 2000;
        private const int BatchSize = 50; // RAM üçün əlverişli ölçü

        /// <summary>
        /// Batches may compute at the same time, but only one at a time writes to the context and
        /// the shared dictionary.
        /// </summary>
        private readonly SemaphoreSlim _saveGate = new(1, 1);

        public ParticipantAudioPeaksService(
            Is9DbContext db,
            IAudioPeaksComputer peaksComputer,
            ILogger<ParticipantAudioPeaksService> logger)
        {
            _db = db;
            _peaksComputer = peaksComputer;
            _logger = logger;
        }

        /// <summary>
        /// Returns an all-zero summary when the folder is missing, holds no .ogg file, holds no
        /// Guid-named file, or matches no participant of the exam.
        /// </summary>
        public async Task<PeaksBuildSummary> BuildPeaksForPackageFolderAsync(
            Guid expertisePackageId,
            Guid examId,
            string packageFolder,
            CancellationToken ct)
        {
            if (!Directory.Exists(packageFolder))
                return new PeaksBuildSummary(0, 0, 0, 0, 0);

            // 1) Disk: GlobalId -> (full, file, rel, size)
            var all = Directory
                .EnumerateFiles(packageFolder, "*.ogg", SearchOption.TopDirectoryOnly)
                .Select(p => (p, fn: Path.GetFileName(p)))
                .ToList();

            if (all.Count == 0)
                return new PeaksBuildSummary(0, 0, 0, 0, 0);

            var folderByGlobalId = new Dictionary<Guid, (string full, string fn, string rel, long size)>(all.Count);

            foreach (var (full, fn) in all)
            {
                // Files whose name without extension does not parse as a Guid are ignored, and so
                // are files whose length cannot be read.
                if (!Guid.TryParse(Path.GetFileNameWithoutExtension(full), out var gid))
                    continue;

                long size;
                try { size = new FileInfo(full).Length; } catch { continue; }

                // The relative path is just the file name because only the top directory is
                // searched. If two names parse to the same Guid, the file enumerated last wins.
                folderByGlobalId[gid] = (full, fn, fn, size);
            }

            if (folderByGlobalId.Count == 0)
                return new PeaksBuildSummary(0, 0, 0, 0, 0);

            var globalIds = folderByGlobalId.Keys.ToList();

            // 2) DB: participants by GlobalId (AsNoTracking)
            var participants = await _db.Participants
                .AsNoTracking()
                .Where(p => p.ExamId == examId && globalIds.Contains(p.GlobalId))
                .Select(p => new { p.Id, p.GlobalId })
                .ToListAsync(ct);

            if (participants.Count == 0)
                return new PeaksBuildSummary(0, 0, 0, 0, 0);

            var participantIds = participants.Select(x => x.Id).ToList();

            // 3) Existing ParticipantAudio for these participants (tracked, updated below)
            var existing = await _db.Set<ParticipantAudio>()
                .Where(a => participantIds.Contains(a.ParticipantId) && a.Kind == ParticipantAudioKind.OriginalTranscode)
                .ToListAsync(ct);

            // ToDictionary throws on a duplicate key, so at most one OriginalTranscode row per
            // participant is expected. These entities are tracked, so the batches below change
            // them in place.
            var existingByParticipantId = existing.ToDictionary(x => x.ParticipantId);

            // 4) Candidates for compute
            int skippedAlreadyProcessed = 0;
            int skippedNotOnDisk = 0;

            var candidates = new List<Candidate>(participants.Count);

            foreach (var p in participants)
            {
                if (!folderByGlobalId.TryGetValue(p.GlobalId, out var file))
                {
                    skippedNotOnDisk++;
                    continue;
                }

                // Smart skip:
                // if we already have peaks of expected length and file size matches, skip compute.
                if (existingByParticipantId.TryGetValue(p.Id, out var ex))
                {
                    // For example, a row with 2000 samples, a duration, size 1048576 and path
                    // "X.OGG" is skipped for a file "x.ogg" of 1048576 bytes. If the file is one
                    // byte larger, the row is recomputed.
                    if (ex.PeaksBlob != null &&
                        ex.PeaksSamples == DefaultSamples &&
                        ex.DurationSec.HasValue &&
                        ex.FileSizeBytes == file.size &&
                        string.Equals(ex.RelativePath, file.rel, StringComparison.OrdinalIgnoreCase))
                    {
                        skippedAlreadyProcessed++;
                        continue;
                    }
                }

                // Size is carried along, but the size stored later comes from the computer's
                // result.
                candidates.Add(new Candidate(
                    ParticipantId: p.Id,
                    FullPath: file.full,
                    FileName: file.fn,
                    RelativePath: file.rel,
                    Size: file.size));
            }

            // Even with nothing to compute, the summary still reports both skip counts.
            if (candidates.Count == 0)
                return new PeaksBuildSummary(0, 0, skippedAlreadyProcessed, skippedNotOnDisk, 0);

            var batches = Batch(candidates, BatchSize).ToList();

            int updated = 0;
            int failed = 0;

            // Files computed at once inside one batch: 8 cores give 4, 2 cores give 1 raised to 2,
            // and 16 cores give 8 capped at 6.
            int innerDegree = Math.Clamp(Environment.ProcessorCount / 2, 2, 6);

            // batch paralellik: tam batch-ları tək-tək saxlamaq yaddaşı artırar,
            // bu yüzdən batch-lar arasında sem qoy
            int perBatchTasks = Math.Clamp(Environment.ProcessorCount / 4, 1, 2);
            // Batches in flight: 8 cores give 2 and 4 cores give 1. With 8 cores, at most 2 × 4 =
            // 8 files are computed at the same time.
            using var batchSem = new SemaphoreSlim(perBatchTasks);
            var batchTasks = new List<Task>(batches.Count);

            foreach (var batch in batches)
            {
                // Waiting here, before a batch task is started, throttles the loop itself, so no
                // more than perBatchTasks batches are ever queued.
                await batchSem.WaitAsync(ct);

                // Each batch runs on its own task; the semaphore bounds how many batches run at
                // once, and the tasks are awaited at the end so that a failed batch is reported.
                batchTasks.Add(Task.Run(async () =>
                {
                    try
                    {
                        var (u, f) = await ProcessBatchAsync(
                            batch,
                            existingByParticipantId,
                            examId,
                            expertisePackageId,
                            innerDegree,
                            ct);

                        // Interlocked is needed because batch tasks finish on different threads
                        // and add to the same locals.
                        Interlocked.Add(ref updated, u);
                        Interlocked.Add(ref failed, f);
                    }
                    finally
                    {
                        batchSem.Release();
                    }
                }, ct));
            }

            // yığıncaq: hamını bitir
            for (int i = 0; i < perBatchTasks; i++)
                await batchSem.WaitAsync(ct);
            // Taking every permit waits until each started batch has released its slot, and the
            // permits are then handed back. WhenAll rethrows any exception a batch let through,
            // such as a failed save.
            batchSem.Release(perBatchTasks);
            await Task.WhenAll(batchTasks);

            // When every batch finishes, Updated plus Failed equals TotalCandidates.
            return new PeaksBuildSummary(
                TotalCandidates: candidates.Count,
                Updated: updated,
                SkippedAlreadyUpToDate: skippedAlreadyProcessed,
                SkippedNotFound: skippedNotOnDisk,
                Failed: failed);
        }

        /// <summary>
        /// Computes a batch's peaks in parallel, then applies the results and saves under the gate.
        /// It returns how many rows were written and how many files failed.
        /// </summary>
        private async Task<(int updated, int failed)> ProcessBatchAsync(
            List<Candidate> batch,
            Dictionary<Guid, ParticipantAudio> existingByParticipantId,
            Guid examId,
            Guid expertisePackageId,
            int innerDegree,
            CancellationToken ct)
        {
            var results = new ConcurrentBag<PeakResult>();

            // Exceptions from a file are caught per item, so one bad file does not stop the batch.
            // Cancelling ct makes ForEachAsync throw OperationCanceledException.
            await Parallel.ForEachAsync(
                batch,
                new ParallelOptions
                {
                    MaxDegreeOfParallelism = innerDegree,
                    CancellationToken = ct
                },
                async (c, _) =>
                {
                    try
                    {
                        // Compute is synchronous, so each worker holds a thread for the whole
                        // file. The completed ValueTask below only satisfies the async lambda.
                        var peaks = _peaksComputer.Compute(c.FullPath, DefaultSamples);

                        results.Add(new PeakResult(
                            ParticipantId: c.ParticipantId,
                            FileName: c.FileName,
                            RelativePath: c.RelativePath,
                            FileSizeBytes: peaks.FileSizeBytes,
                            PeaksBlob: peaks.PeaksBlob,
                            DurationSec: peaks.DurationSec));
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex,
                            "Failed to compute peaks. examId={ExamId}, packageId={PackageId}, rel={Rel}",
                            examId, expertisePackageId, c.RelativePath);

                        // A failed result keeps only the participant id; it is counted as failed
                        // and nothing is written for it.
                        results.Add(PeakResult.Failed(c.ParticipantId));
                    }

                    await ValueTask.CompletedTask;
                });

            int updated = 0;
            int failed = 0;

            // The gate is taken after computing, so one batch can compute while another applies
            // and saves its results.
            await _saveGate.WaitAsync(ct);
            try
            {
                foreach (var r in results)
                {
                    if (r.IsFailed)
                    {
                        failed++;
                        continue;
                    }

                    // A participant with no row gets a new one, which is also put in the shared
                    // dictionary so later lookups in this call find it.
                    if (!existingByParticipantId.TryGetValue(r.ParticipantId, out var pa))
                    {
                        pa = new ParticipantAudio
                        {
                            Id = Guid.NewGuid(),
                            ParticipantId = r.ParticipantId,
                            Kind = ParticipantAudioKind.OriginalTranscode,
                            IsActive = true,
                            CreatedAtUtc = DateTime.UtcNow
                        };
                        _db.Add(pa);

                        // sonrakı batch-larda exist tapmaq üçün dictionary-ə əlavə
                        existingByParticipantId[r.ParticipantId] = pa;
                    }

                    pa.FileName = r.FileName;
                    pa.RelativePath = r.RelativePath;
                    pa.FileSizeBytes = r.FileSizeBytes;
                    pa.PeaksBlob = r.PeaksBlob;
                    // The constant is stored rather than a count reported by the computer, so the
                    // skip check matches this row on the next run.
                    pa.PeaksSamples = DefaultSamples;
                    pa.DurationSec = r.DurationSec;
                    pa.PeaksUpdatedAtUtc = DateTime.UtcNow;

                    updated++;
                }

                // Each batch saves on its own; if a save throws, the exception leaves through the
                // batch task, and rows from batches saved earlier stay saved.
                await _db.SaveChangesAsync(ct);
            }
            finally
            {
                _saveGate.Release();
            }

            return (updated, failed);
        }

        /// <summary>
        /// Copies consecutive slices into new lists; for example, 120 items with size 50 yield
        /// lists of 50, 50 and 20.
        /// </summary>
        private static IEnumerable<List<T>> Batch<T>(IReadOnlyList<T> items, int size)
        {
            for (int i = 0; i < items.Count; i += size)
            {
                var count = Math.Min(size, items.Count - i);
                var list = new List<T>(count);
                for (int j = 0; j < count; j++) list.Add(items[i + j]);
                yield return list;
            }
        }

        private sealed record Candidate(
            Guid ParticipantId,
            string FullPath,
            string FileName,
            string RelativePath,
            long Size);

        /// <summary>
        /// A failed result is built by Failed, with null texts and blob, zero numbers and IsFailed
        /// set.
        /// </summary>
        private sealed record PeakResult(
            Guid ParticipantId,
            string? FileName,
            string? RelativePath,
            long FileSizeBytes,
            byte[]? PeaksBlob,
            double DurationSec,
            bool IsFailed = false)
        {
            public static PeakResult Failed(Guid participantId)
                => new(participantId, null, null, 0, null, 0, true);
        }

        public readonly record struct PeaksComputeResult(
            byte[] PeaksBlob,
            int PeaksSamples,
            double DurationSec,
            long FileSizeBytes);

        /// <summary>
        /// Recomputes and saves the peaks of one audio row from its file in the package folder.
        /// </summary>
        public async Task BuildPeaksForParticipantAudioAsync(Guid participantAudioId, string packageFolder, CancellationToken ct)
        {
            // FirstAsync throws when no row has this id. The row is tracked, so the assignments
            // below are saved.
            var audio = await _db.Set<ParticipantAudio>().FirstAsync(a => a.Id == participantAudioId, ct);
            // The stored RelativePath is joined to the given folder; FileName and RelativePath are
            // not changed here.
            var peaks = _peaksComputer.Compute(Path.Combine(packageFolder, audio.RelativePath), DefaultSamples);

            audio.PeaksBlob = peaks.PeaksBlob;
            // Unlike the folder path, this stores the sample count the computer reports.
            audio.PeaksSamples = peaks.PeaksSamples;
            audio.DurationSec = peaks.DurationSec;
            audio.FileSizeBytes = peaks.FileSizeBytes;
            audio.PeaksUpdatedAtUtc = DateTime.UtcNow;
            await _db.SaveChangesAsync(ct);
        }

        /// <summary>
        /// Touches no database; it copies the computer's result into the public record struct.
        /// </summary>
        public PeaksComputeResult ComputePeaksForFile(string fullPath, int samples = DefaultSamples)
        {
            var r = _peaksComputer.Compute(fullPath, samples);
            return new PeaksComputeResult(r.PeaksBlob, r.PeaksSamples, r.DurationSec, r.FileSizeBytes);
        }
    }
}
