/*
 * Packs an exam's participant audio into one zip archive with an .is9m extension. An XML
 * description of the exam goes in first, then one .ogg entry for each participant whose recording
 * file exists. The archive is written to a .tmp file and renamed only when complete. Errors are
 * collected in the result rather than thrown.
 */
using System.IO.Compression;
using System.Xml.Serialization;
using LORVENIA.Bll.Features.Exams.Export.Models;
using LORVENIA.Common.Services.Paths;
using LORVENIA.Common.XmlModels;
using Microsoft.EntityFrameworkCore;

namespace LORVENIA.Bll.Features.Exams.Export;

public sealed class ExportExamHandler(Is9DbContext db, IPathService pathService) 
    : IRequestHandler<ExportExamCommand, ExportExamResult>
{
    public async Task<ExportExamResult> Handle(
        ExportExamCommand request,
        CancellationToken cancellationToken)
    {
        var result = new ExportExamResult();

        // The filtered include limits exam.Participants to those with HasAudio set, so the XML
        // lists only them.
        var exam = await db.Exams
            .AsNoTracking()
            .Include(e => e.Participants.Where(x => x.HasAudio))
            .FirstOrDefaultAsync(e => e.Id == request.ExamId, cancellationToken);

        if (exam is null)
        {
            result.Errors.Add("Дата ИС-9 не найдена.");
            return result;
        }

        // A null, empty or whitespace BasePath falls back to the download folder, which is created
        // if absent.
        var basePath = request.BasePath;
        if (string.IsNullOrWhiteSpace(basePath))
        {
            basePath = pathService.GetDownloadFolder();
        }

        if (!Directory.Exists(basePath))
        {
            Directory.CreateDirectory(basePath);
        }

        // The name combines the exam date (day-month-year) and the local export time down to the
        // second, so repeated exports of one exam get distinct names.
        var fileName = $"audio_{exam.ExamDate:dd-MM-yyyy}_{DateTime.Now:yyyyMMdd_HHmmss}.is9m";
        var fullPath = Path.Combine(basePath, fileName);
        var tempPath = fullPath + ".tmp";

        try
        {
            var exportDto = new ExamRecordingExportDto
            {
                Id = exam.Id,
                SchoolName = exam.SchoolName,
                Region = exam.Region,
                Msu = exam.Msu,
                Ppe = exam.Ppe,
                SubjectCode = exam.SubjectCode,
                SubjectName = exam.SubjectName,
                ExamDate = exam.ExamDate,
                ExportDate = DateTime.Now,
                AuditoriumNumber = exam.AuditoriumNumber,
                Participants = [..exam.Participants.Select(p => new ParticipantRecordingExportDto
                {
                    Id = p.Id,
                    GlobalId = p.GlobalId,
                    HasAudio = p.HasAudio,
                    Class = p.Class ?? string.Empty,
                    AnswerStartedAt = p.AnswerStartedAt,
                    AnswerFinishedAt = p.AnswerFinishedAt,
                    AnswerLength = p.AnswerLength is not null ? (double?)p.AnswerLength : null,
                    Auditory = p.Auditory.ToString() ?? string.Empty
                })]
            };

            // leaveOpen keeps the file stream alive while the archive is disposed first, which
            // writes the zip's central directory before the stream closes.
            await using (var fileStream = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                using (var archive = new ZipArchive(fileStream, ZipArchiveMode.Create, leaveOpen: true))
                {
                    // A zip in Create mode allows only one open entry, so this stream must be
                    // closed before the audio entries are created.
                    await using (var xmlStream = archive.CreateEntry($"{exam.Id}.xml").Open())
                    {
                        var serializer = new XmlSerializer(typeof(ExamRecordingExportDto));
                        serializer.Serialize(xmlStream, exportDto);
                    }

                    var audioFolder = pathService.GetExamAudioFolder(exam.Id);
                    // Audio is read from disk by the participant's Id but stored in the archive
                    // under its GlobalId. Missing files are skipped.
                    foreach (var participant in exam.Participants.Where(p => p.HasAudio))
                    {
                        var audioPath = Path.Combine(audioFolder, $"{participant.Id}.ogg");
                        if (File.Exists(audioPath))
                        {
                            var entry = archive.CreateEntry($"{participant.GlobalId}.ogg");
                            await using var audioStream = File.OpenRead(audioPath);
                            await using var zipEntry = entry.Open();
                            await audioStream.CopyToAsync(zipEntry, cancellationToken);
                        }
                    }
                }
            }

            // File.Move fails if the target exists, so any earlier file with that name is removed
            // first.
            if (File.Exists(fullPath))
            {
                File.Delete(fullPath);
            }

            File.Move(tempPath, fullPath);
            
            result.FilePath = fullPath;
            result.FileName = fileName;
        }
        catch (Exception exception)
        {
            // On failure the partial temp file is removed and FilePath stays null, so IsSuccess is
            // false.
            if (File.Exists(tempPath))
            {
                File.Delete(tempPath);
            }

            result.Errors.Add($"Export failed: {exception.Message}");
        }

        return result;
    }
}
