/*
 * Imports exam audio from one or more .is9m zip archives, copying each archive's ogg files into a
 * temporary aggregated folder first. Each archive must hold an XML description whose exam date and
 * subject match the exam. An archive that fails is recorded as invalid, and the other archives are
 * still read. When all archives are read, a participant found in more than one archive stops the
 * import with a report. Otherwise new audio goes to the exam's audio folder and updates
 * participant rows; audio for participants who already have some is kept in the temp import folder
 * with a JSON manifest and reported as duplicates. After saving, the exam may be marked completed.
 */
using LORVENIA.Bll.Features.Models;
using LORVENIA.Common.Dal.Entities;
using LORVENIA.Common.Dal.Extensions;
using LORVENIA.Common.ErrorHandling;
using LORVENIA.Common.ErrorHandling.StationsError;
using LORVENIA.Common.Exceptions;
using LORVENIA.Common.Services.Paths;
using LORVENIA.Common.Services.Upload;
using LORVENIA.Common.XmlModels;
using LORVENIA.Dal;
using LORVENIA.Dal.Enums;
using LORVENIA.Dal.Models;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System.IO.Compression;
using System.Text.Json;
using System.Xml.Serialization;

namespace LORVENIA.Bll.Features.Exam.ImportExamAudioUnified;

public sealed class ImportExamAudioBatchHandler : IRequestHandler<ImportExamAudioUnifiedCommand, ImportExamAudioBatchResult>
{
    private Is9DbContext _db;
    private IPathService _pathService;
    private IUploadInputResolver _inputResolver;
    private ILogger<ImportExamAudioBatchHandler> _logger;

    public ImportExamAudioBatchHandler(Is9DbContext db, IPathService pathService, IUploadInputResolver inputResolver, ILogger<ImportExamAudioBatchHandler> logger)
    {
        _db = db;
        _pathService = pathService;
        _inputResolver = inputResolver;
        _logger = logger;
    }

    /// <summary>
    /// One staged audio copy: the path of the file in the aggregated folder and the name of the
    /// archive it came from, used for cleanup and for reporting archives that share a participant.
    /// </summary>
    private sealed record ParticipantInArchive(string ParticipantAudioFileName, string ArchiveName);

    public async Task<ImportExamAudioBatchResult> Handle(ImportExamAudioUnifiedCommand request, CancellationToken ct)
    {
        // Loaded with tracking so that the later ExamStatus change is written by SaveChangesAsync.
        var exam = await _db.Exams.AsTracking().FirstOrDefaultAsync(x => x.Id == request.ExamId, ct);
        if (exam == null)
        {
            _logger.LogWarning("Дата ИС-9 {examId} не найдена.", request.ExamId);
            throw ErrorRegistry.Management.Exam.NotFound.Throw<NotFoundException>();
        }

        var resolved = await _inputResolver.ResolveAsync(request.Upload, [".is9m"], ct);
        if (resolved.Count == 0)
        {
            _logger.LogWarning("Не найдено ни одного is9m-файла.");
            throw ErrorRegistry.Common.System.ValidationError.Throw<ValidationException>("Не найдено ни одного is9m-файла.");
        }

        var examFolder = _pathService.GetExamAudioFolder(exam.Id);
        var tempExtractRoot = _pathService.GetTempExamImportFolder(exam.Id);
        // Clears anything left in this exam's temp import folder by an earlier run before new
        // files are staged.
        if (Directory.Exists(tempExtractRoot))
            Directory.Delete(tempExtractRoot, recursive: true);

        // Same temp import folder path as above; the aggregated folder lives inside it, and audio
        // for participants who already have audio is copied to its root.
        var tempExtractRoot1 = _pathService.GetTempExamImportFolder(exam.Id);
        var aggregatedFolder = Path.Combine(_pathService.GetTempExamImportFolder(exam.Id), "__aggregated__");

        Directory.CreateDirectory(aggregatedFolder);

        var processedFileNames = new List<string>();
        var invalid = new List<InvalidArchiveItem>();

        var incomingAudioByGlobal = new Dictionary<Guid, List<ParticipantInArchive>>();
        var allIncomingByGlobal = new Dictionary<Guid, ParticipantRecordingExportDto>(4096);
        DateTime? globalExportDate = null;

        foreach (var is9m in resolved)
        {
            // Audio this archive has staged; it is taken into the batch only once the whole archive
            // is read, and deleted if the archive fails part way.
            var staged = new List<(Guid GlobalId, string Path)>();
            try
            {
                using var ms = is9m.OpenRead();
                using var zip = new ZipArchive(ms, ZipArchiveMode.Read, leaveOpen: false);

                // Takes the first entry ending in .xml anywhere in the archive; any other XML
                // entries are ignored.
                var xmlEntry = zip.Entries.FirstOrDefault(e => e.FullName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase));
                if (xmlEntry == null)
                {
                    invalid.Add(new(is9m.FileName, "В архиве не найден XML-файл с данными"));
                    continue;
                }

                ExamRecordingExportDto? xmlDto;
                try
                {
                    using var xStream = xmlEntry.Open();
                    var xmlSerializer = new XmlSerializer(typeof(ExamRecordingExportDto));
                    xmlDto = (ExamRecordingExportDto?)xmlSerializer.Deserialize(xStream);
                }
                catch { invalid.Add(new(is9m.FileName, "Ошибка при чтении XML-файла")); continue; }

                // Participants with an empty GlobalId are dropped. A GlobalId repeated within one
                // archive makes ToDictionary throw, which the outer catch records as a critical
                // failure of that archive.
                var incomingMap = xmlDto!.Participants
                    .Where(p => p.GlobalId != Guid.Empty)
                    .ToDictionary(p => p.GlobalId, p =>
                    {
                        // For example, if the archive's auditorium is "204", every participant
                        // with HasAudio gets "204", and one without audio keeps its own value.
                        p.Auditory = p.HasAudio && xmlDto.AuditoriumNumber != null ? xmlDto.AuditoriumNumber : p.Auditory;
                        return p;
                    })!;

                if (incomingMap.Count == 0)
                {
                    invalid.Add(new(is9m.FileName, "В XML-файле не найдено данных об участниках"));
                    continue;
                }

                // All three values must equal the exam's exactly, or the whole archive is
                // rejected.
                if (xmlDto.ExamDate != exam.ExamDate ||
                    exam.SubjectName != xmlDto.SubjectName ||
                    exam.SubjectCode != xmlDto.SubjectCode)
                {
                    invalid.Add(new(is9m.FileName, "Дата экзамена или предмет не совпадают с выбранной датой ИС-9"));
                    continue;
                }

                var xmlGids = incomingMap.Keys.ToArray();

                // GlobalIds in the XML that do not belong to this exam are ignored without being
                // reported.
                var mapping = await _db.Participants
                    .Where(p => p.ExamId == exam.Id && xmlGids.Contains(p.GlobalId))
                    .Select(p => new { p.Id, p.GlobalId })
                    .ToListAsync(ct);

                // Keyed by bare file name, ignoring case, so folders inside the archive do not
                // matter; two entries with the same name in different folders make ToDictionary
                // throw and fail the archive.
                var oggEntries = zip.Entries
                    .Where(e => e.FullName.EndsWith(".ogg", StringComparison.OrdinalIgnoreCase))
                    .ToDictionary(e => Path.GetFileName(e.FullName), e => e, StringComparer.OrdinalIgnoreCase);

                foreach (var map in mapping)
                {
                    // Looks for the GUID in its default hyphenated form; because the lookup
                    // ignores case, upper-case file names also match.
                    var fileName = $"{map.GlobalId}.ogg";
                    if (oggEntries.TryGetValue(fileName, out var entry))
                    {
                        // The random suffix keeps copies of the same participant from different
                        // archives apart, so both survive for the intersection check.
                        var aggregatedPath = Path.Combine(aggregatedFolder, $"{map.GlobalId:N}_{Guid.NewGuid():N}.ogg");
                        // Recorded before the copy starts, so a partly written file is still
                        // deleted if the copy throws.
                        staged.Add((map.GlobalId, aggregatedPath));
                        using (var entryStream = entry.Open())
                        using (var outStream = File.Create(aggregatedPath))
                        {
                            await entryStream.CopyToAsync(outStream, ct);
                        }
                    }
                }

                // An archive counts as processed once it passes validation and its audio is copied,
                // even if none of its ogg entries match a participant.
                processedFileNames.Add(is9m.FileName);

                // Only the first archive that passes sets the export date; it is applied to every
                // imported participant, and later archives' dates are ignored.
                globalExportDate ??= xmlDto.ExportDate;

                foreach (var (globalId, aggregatedPath) in staged)
                {
                    if (!incomingAudioByGlobal.TryGetValue(globalId, out var list))
                        incomingAudioByGlobal[globalId] = list = [];
                    list.Add(new ParticipantInArchive(aggregatedPath, is9m.FileName));

                    // Each staged id came from the keys of incomingMap, so this lookup finds it.
                    // Participants with no matching ogg never reach allIncomingByGlobal, so their
                    // XML data is not applied.
                    if (incomingMap.TryGetValue(globalId, out var dto))
                        allIncomingByGlobal[globalId] = dto;
                }
            }
            catch (Exception ex)
            {
                // Removes only this archive's staged copies; copies from archives that already
                // passed stay in the batch.
                foreach (var (_, path) in staged)
                    TryDelete(path);
                invalid.Add(new(is9m.FileName, $"Критическая ошибка при обработке архива"));
                _logger.LogWarning(ex, "Archive with name: {FileName} failed.", is9m.FileName);
            }
        }

        if (processedFileNames.Count == 0)
        {
            _logger.LogInformation("Не обработан ни один архив.");
            // Every archive was rejected, so nothing is saved and only the invalid list is
            // reported.
            return new(request.ExamId, 0, 0, 0, 0, [], processedFileNames, invalid, []);
        }

        //  There are intersects of participants.
        var multi = incomingAudioByGlobal.Where(kv => kv.Value.Count > 1).Select(kv => kv.Key).ToList();
        // A participant found in more than one archive aborts the whole import. No audio is stored
        // and nothing is saved, and the result lists each such person of this exam with the archive
        // names.
        if (multi.Count > 0)
        {
            _logger.LogInformation("В импортируемых архивах найдены пересекающиеся участники.");
            // Drops all staged copies; the rest of the temp import folder is left as is.
            Directory.Delete(aggregatedFolder, recursive: true);
            // The ids in multi came from participants of this exam, so each one yields a row to
            // report.
            var ops = await _db.Participants
                .Where(p => p.ExamId == exam.Id && multi.Contains(p.GlobalId))
                .ToListAsync(ct);

            var invalidParticipantWithArchives = ops
                .Select(x => new InvalidParticipantWithArchives(
                    x.LastName.BuildFio(x.FirstName, x.MiddleName),
                    [.. incomingAudioByGlobal[x.GlobalId].Select(d => d.ArchiveName),])).ToList();

            _logger.LogInformation("Найдено пересекающихся участников: {count}", invalidParticipantWithArchives.Count);

            return new(request.ExamId, 0, 0, 0, 0, [], processedFileNames, invalid, invalidParticipantWithArchives);
        }

        var targetGlobalIds = incomingAudioByGlobal.Keys.ToArray();
        // Only participants that have an incoming audio file are loaded and counted in the result.
        var participants = await _db.Participants
            .Where(p => p.ExamId == exam.Id && targetGlobalIds.Contains(p.GlobalId))
            .ToListAsync(ct);

        // A single participant that already has audio sends every such participant in the batch
        // down the duplicate path.
        var hasAnyExistingAudio = participants.Any(p => p.HasAudio);
        var duplicates = new List<DuplicateAudioItem>();
        var replaced = 0;
        var added = 0;

        if (hasAnyExistingAudio)
        {
            _logger.LogInformation("Для некоторых участников аудио уже было загружено ранее.");
            foreach (var p in participants.Where(p => p.HasAudio))
            {
                var existingAudioInfo = new ParticipantAudioInfoDto
                {
                    Class = p.Class ?? string.Empty,
                    Auditory = p.Auditory?.ToString() ?? string.Empty,
                    StartedAt = p.AnswerStartedAt,
                    FinishedAt = p.AnswerFinishedAt,
                    AnswerLength = TryCalcLength(p.AnswerStartedAt, p.AnswerFinishedAt),
                    ExportedAt = p.AnswerExportedAt
                };

                _ = allIncomingByGlobal.TryGetValue(p.GlobalId, out var x);
                // The incoming Auditory was already replaced by the archive's auditorium number
                // when the XML was read.
                var newInfo = x is null ? new ParticipantAudioInfoDto() : BuildNewInfo(x, x.Auditory, globalExportDate);

                duplicates.Add(new DuplicateAudioItem(p.Id, p.GlobalId, p.LastName.BuildFio(p.FirstName, p.MiddleName), existingAudioInfo, newInfo));
            }

            // Сделаем manifest на диск
            Directory.CreateDirectory(Path.GetDirectoryName(_pathService.GetTempExamImportManifestPath(exam.Id))!);
            // The manifest covers every incoming participant, not only the duplicates, with the
            // length falling back to the finish time minus the start time and the shared export
            // date.
            var map = allIncomingByGlobal.ToDictionary(kv => kv.Key, kv => new { kv.Value.Class, Auditory = kv.Value.Auditory?.ToString(), kv.Value.AnswerStartedAt, kv.Value.AnswerFinishedAt, AnswerLength = kv.Value.AnswerLength ?? TryCalcLength(kv.Value.AnswerStartedAt, kv.Value.AnswerFinishedAt), ExportedAt = globalExportDate });
            await File.WriteAllTextAsync(_pathService.GetTempExamImportManifestPath(exam.Id), JsonSerializer.Serialize(map), ct);
        }

        var extractedForExam = false;
        foreach (var p in participants)
        {
            if (!incomingAudioByGlobal.TryGetValue(p.GlobalId, out var list))
                continue;

            // Single holds here: any id with more than one copy has already ended the import.
            var src = list.Single();
            var destName = $"{p.GlobalId}.ogg";

            // A participant who already has audio gets the new file under its bare GlobalId name
            // in the temp root and is counted as replaced; its row and the file in the exam folder
            // are left unchanged.
            if (hasAnyExistingAudio && duplicates.Any(d => d.ParticipantGlobalId == p.GlobalId))
            {
                Directory.CreateDirectory(tempExtractRoot1);
                var destTemp = Path.Combine(tempExtractRoot1, destName);
                File.Copy(src.ParticipantAudioFileName, destTemp, overwrite: true);
                replaced++;
                continue;
            }

            // The exam folder is created once, on the first participant whose audio is added.
            if (!extractedForExam)
            {
                Directory.CreateDirectory(examFolder);
                extractedForExam = true;
            }

            var dest = Path.Combine(examFolder, destName);
            // Overwrites a file of the same name left in the exam folder.
            File.Copy(src.ParticipantAudioFileName, dest, overwrite: true);
            added++;

            if (allIncomingByGlobal.TryGetValue(p.GlobalId, out var info))
            {
                p.HasAudio = true;
                p.AnswerStartedAt = info.AnswerStartedAt;
                p.AnswerFinishedAt = info.AnswerFinishedAt;
                p.AnswerExportedAt = globalExportDate;

                // For example, a start of 10:00:00 and a finish of 10:01:35.7 give 95.7 seconds,
                // stored as 95 because the cast drops the fraction; a missing or non-positive
                // length leaves the old value.
                var len = info.AnswerLength ?? TryCalcLength(info.AnswerStartedAt, info.AnswerFinishedAt);
                if (len is > 0)
                    p.AnswerLength = (int?)len;

                // Class is only filled in when empty, while Auditory below is replaced whenever
                // the incoming text parses as an integer; "204" becomes 204, and "204a" keeps the
                // old value.
                if (p.Class == null && info.Class != null) 
                    p.Class = info.Class; 
                
                if (info.Auditory is not null && int.TryParse(info.Auditory, out var aud))
                    p.Auditory = aud;
            }
        }

        // REMOVE AGGREGATED
        foreach (var file in incomingAudioByGlobal.Values.SelectMany(x => x))
            TryDelete(file.ParticipantAudioFileName);

        // When duplicates exist and nothing was added, no changes were made to the rows, so saving
        // and the completion check are skipped.
        if (!hasAnyExistingAudio || added > 0)
        {
            await _db.SaveChangesAsync(ct);

            // The exam counts as complete when every participant has an auditorium or a
            // non-pending status, and has audio or any status; an exam with no participants passes
            // both checks.
            var exists = await _db.Exams.AsNoTracking().Where(e => e.Id == request.ExamId)
                .Where(e => e.Participants.All(p => p.Auditory != null || (p.Status != null && p.Status != ParticipantStatus.Pending)))
                .Where(e => e.Participants.All(p => p.HasAudio || p.Status != null))
                .AnyAsync(ct);

            if (exists)
            {
                exam.ExamStatus = ExamStatus.Completed;
                await _db.SaveChangesAsync(ct);
            }
        }

        // The counts returned are participants with incoming audio, matched rows, files kept as
        // replacements and files added to the exam folder.
        return new(exam.Id, allIncomingByGlobal.Count, participants.Count, replaced, added, duplicates, processedFileNames, invalid, []);
    }

    /// <summary>
    /// The auditorium argument is used first, then the record's own Auditory, then an empty string;
    /// a missing length falls back to the difference between the finish and start times.
    /// </summary>
    private static ParticipantAudioInfoDto BuildNewInfo(ParticipantRecordingExportDto xp, string? auditoriumNumber, DateTime? exportedAt) => new()
    {
        Class = xp.Class,
        Auditory = auditoriumNumber ?? xp.Auditory?.ToString() ?? string.Empty,
        StartedAt = xp.AnswerStartedAt,
        FinishedAt = xp.AnswerFinishedAt,
        AnswerLength = xp.AnswerLength ?? TryCalcLength(xp.AnswerStartedAt, xp.AnswerFinishedAt),
        ExportedAt = exportedAt
    };

    /// <summary>
    /// Seconds from start to end, negative if end is earlier; for example, 10:00:00 to 10:02:00
    /// gives 120, and a missing value on either side gives null.
    /// </summary>
    private static double? TryCalcLength(DateTime? start, DateTime? end) => start != null && end != null ? (end - start)?.TotalSeconds : null;
    /// <summary>
    /// Any error while deleting is swallowed, so cleanup never stops the import.
    /// </summary>
    private static void TryDelete(string path) { try { if (File.Exists(path)) File.Delete(path); } catch { /* ignore */ } }
}
