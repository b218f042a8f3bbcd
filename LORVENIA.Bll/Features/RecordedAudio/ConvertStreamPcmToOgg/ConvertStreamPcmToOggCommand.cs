/*
 * Converts raw PCM stream recordings to OGG for ended exams not yet marked as converted,
 * optionally for one exam only. Exams are loaded newest first. For each one, its audio folder must
 * exist; if the folder holds a PCM file for that exam, IAudioConverter is called and the exam is
 * flagged as converted. A failure for one exam is logged and recorded without stopping the rest.
 * All flag changes are saved in one call at the end.
 */
using LORVENIA.Common.Services.Recording.AudioConverter;
using LORVENIA.Common.Services.Paths;
using LORVENIA.Dal;
using LORVENIA.Dal.Models;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace LORVENIA.Bll.Features.RecordedAudio.ConvertStreamPcmToOgg;

public sealed record ConvertStreamPcmToOggCommand(Guid? ExamId) : IRequest<ConvertStreamPcmToOggResult>;

public sealed class ConvertStreamPcmToOggHandler : IRequestHandler<ConvertStreamPcmToOggCommand, ConvertStreamPcmToOggResult>
{
    private readonly Is9DbContext _db;
    private readonly IPathService _pathService;
    private readonly IAudioConverter _audioConverter;
    private readonly ILogger<ConvertStreamPcmToOggHandler> _logger;

    public ConvertStreamPcmToOggHandler(Is9DbContext db, IPathService pathService, IAudioConverter audioConverter, ILogger<ConvertStreamPcmToOggHandler> logger)
    {
        _db = db;
        _pathService = pathService;
        _audioConverter = audioConverter;
        _logger = logger;
    }

    public async Task<ConvertStreamPcmToOggResult> Handle(ConvertStreamPcmToOggCommand request, CancellationToken cancellationToken)
    {
        var result = new ConvertStreamPcmToOggResult();
        var examsQuery = _db.Exams
            .AsTracking()
            .Where(x => x.EndDateTime != null && !x.IsStreamRecordingConverted);

        // A given ExamId that is already converted or has no EndDateTime yields zero exams.
        if (request.ExamId.HasValue)
            examsQuery = examsQuery.Where(x => x.Id == request.ExamId.Value);

        var exams = await examsQuery
            .OrderByDescending(x => x.ExamDate)
            .ToListAsync(cancellationToken);

        result.TotalExams = exams.Count;
        // With nothing to process, the handler returns without touching the database.
        if (exams.Count == 0)
        {
            return result;
        }

        foreach (var exam in exams)
        {
            try
            {
                var folder = _pathService.GetExamAudioFolder(exam.Id);
                // A missing folder is thrown into the catch below, so it counts as an error, not a
                // skip.
                if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
                    throw new InvalidOperationException($"Exam audio folder not found: {folder}");
                
                var hasPcm = HasAnyExamPcm(folder, exam.Id);
                
                // Skipped exams keep IsStreamRecordingConverted false, so a later run checks them
                // again.
                if (!hasPcm)
                {
                    // Nothing to convert: skip.
                    result.SkippedExamsNoPcm++;
                    continue;
                }

                await _audioConverter.ConvertExamPcmToOggIfAnyAsync(
                    exam.Id,
                    folder,
                    cancellationToken);
                exam.IsStreamRecordingConverted = true;
                result.ConvertedExams++;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to convert stream PCM->OGG. ExamId={ExamId}", exam.Id);
                // Keeping the flag false leaves the exam eligible for the next run.
                exam.IsStreamRecordingConverted = false;
                result.Errors.Add(new ConvertStreamPcmToOggExamError { ExamId = exam.Id, Error = ex.Message });
            }
        }

        // There is a single save for all exams; if it fails, no flag is stored, even for exams
        // whose conversion succeeded.
        await _db.SaveChangesAsync(cancellationToken);

        return result;
    }

    /// <summary>
    /// Returns true on the first top-level *.pcm file whose name starts, case-insensitively, with
    /// "exam_" plus the id in hyphenated (D) or 32-digit (N) form and an underscore, e.g.
    /// "exam_&lt;id&gt;_part.pcm".
    /// </summary>
    private static bool HasAnyExamPcm(string folder, Guid examId)
    {
        var idD = examId.ToString("D");
        var idN = examId.ToString("N");
        var prefixD = "exam_" + idD + "_";
        var prefixN = "exam_" + idN + "_";

        foreach (var f in Directory.EnumerateFiles(folder, "*.pcm", SearchOption.TopDirectoryOnly))
        {
            var fileName = Path.GetFileName(f);
            if (fileName.StartsWith(prefixD, StringComparison.OrdinalIgnoreCase) ||
                fileName.StartsWith(prefixN, StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }
}

public sealed class ConvertStreamPcmToOggResult
{
    /// <summary>
    /// Each loaded exam ends up in exactly one of ConvertedExams, SkippedExamsNoPcm or Errors.
    /// </summary>
    public int TotalExams { get; set; }
    public int ConvertedExams { get; set; }
    
    /// <summary>
    /// Exams that were skipped because no PCM files were found for examId.
    /// </summary>
    public int SkippedExamsNoPcm { get; set; }

    public List<ConvertStreamPcmToOggExamError> Errors { get; set; } = new();
}

public sealed class ConvertStreamPcmToOggExamError
{
    public Guid ExamId { get; set; }
    public string Error { get; set; } = "";
}
