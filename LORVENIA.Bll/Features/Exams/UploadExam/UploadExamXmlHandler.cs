/*
 * Validates a path to an exam XML file, reads and parses it into an Exam with its participants,
 * and stores it, reporting each outcome as an UploadExamXmlStatus in the result instead of
 * throwing. The checks run in a fixed order: non-blank path, file exists, file name matches the
 * pattern, content is readable, XML parses, no stored exam shares the same date, region, Msu and
 * Ppe, and finally the save. The first check that fails decides the status. Read, parse and save
 * exceptions are logged before they are turned into a status.
 */
using System.Text.RegularExpressions;
using LORVENIA.Common.Services.Xml;
using LORVENIA.Dal;
using LORVENIA.Dal.Models;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace LORVENIA.Bll.Features.Exams.UploadExam;

/// <summary>
/// Обработчик для команды на загрузку и парсинга XML
/// </summary>
public partial class UploadExamXmlHandler(
    Is9DbContext db,
    ILogger<UploadExamXmlHandler> logger
) : IRequestHandler<UploadExamXmlCommand, UploadExamXmlResult>
{
    public async Task<UploadExamXmlResult> Handle(UploadExamXmlCommand request, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(request.Path))
        {
            // A blank path has no file name to report, so FileName stays null.
            return new UploadExamXmlResult { Status = UploadExamXmlStatus.UnreadableFile, FileName = null };
        }

        if (!File.Exists(request.Path))
        {
            return new UploadExamXmlResult { Status = UploadExamXmlStatus.UnreadableFile, FileName = Path.GetFileName(request.Path) };
        }

        var fileName = Path.GetFileName(request.Path);
        // Only the bare file name is matched, so the directory part of the path has no effect on
        // this check.
        if (!XmlFileNameRegex().IsMatch(fileName))
        {
            return new UploadExamXmlResult { Status = UploadExamXmlStatus.InvalidFileName, FileName = fileName };
        }

        string content;
        try
        {
            // FileShare.Read lets other readers open the file at the same time but keeps writers
            // out while it is being read.
            await using var fs = new FileStream(request.Path, FileMode.Open, FileAccess.Read, FileShare.Read);
            using var reader = new StreamReader(fs);
            content = await reader.ReadToEndAsync(cancellationToken);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Ошибка при чтении файла");
            return new UploadExamXmlResult { Status = UploadExamXmlStatus.UnreadableFile, FileName = fileName };
        }

        Exam exam;
        try
        {
            // Any exception from parsing or from the mapping below, such as a null Participants
            // list reaching Select, is reported as InvalidXmlFormat.
            var examDto = XmlParsingService.ParseExam(content);

            exam = new Exam
            {
                Id = examDto.Id,
                Region = examDto.Region,
                Ppe = examDto.Ppe,
                Msu = examDto.Msu,
                SubjectCode = examDto.SubjectCode,
                SubjectName = examDto.SubjectName,
                ExamDate = examDto.ExamDate,
                SchoolName = examDto.SchoolName,
                IsStreamRecordingConverted = false,
                Participants = examDto.Participants.Select(p => new Participant
                {
                    Id = p.Id,
                    GlobalId = p.GlobalId,
                    ExamId = examDto.Id,
                    FirstName = p.FirstName,
                    LastName = p.LastName,
                    MiddleName = p.MiddleName,
                    Class = p.Class,
                    Auditory = p.Auditory,
                    KimNumber = p.KimNumber,
                    Barcode = p.Barcode,
                    RegNumber = p.RegNumber,
                    IsOvz = p.IsOvz,
                    HasAudio = false
                }).ToList()
            };
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Ошибка разбора XML");
            return new UploadExamXmlResult { Status = UploadExamXmlStatus.InvalidXmlFormat, FileName = fileName };
        }

        // The duplicate check ignores the exam Id and subject. A second file with the same date,
        // region, Msu and Ppe is rejected even if its Id differs, and the result returns date and
        // Ppe to identify the clash.
        var exists = await db.Exams.AnyAsync(e =>
                e.ExamDate == exam.ExamDate
                && e.Region == exam.Region
                && e.Msu == exam.Msu
                && e.Ppe == exam.Ppe,
            cancellationToken);
        if (exists)
        {
            return new UploadExamXmlResult
            {
                Status = UploadExamXmlStatus.ExamAlreadyExists,
                FileName = fileName,
                ExamDate = exam.ExamDate,
                Ppe = exam.Ppe
            };
        }

        try
        {
            db.Exams.Add(exam);
            await db.SaveChangesAsync(cancellationToken);
        }
        catch (Exception ex)
        {
            // Save errors are logged and reported as Failed. Nothing is rethrown to the caller.
            logger.LogError(ex, "Ошибка при сохранении даты ИС-9 в БД");
            return new UploadExamXmlResult { Status = UploadExamXmlStatus.Failed, FileName = fileName };
        }

        return new UploadExamXmlResult
        {
            Status = UploadExamXmlStatus.Success,
            FileName = fileName
        };
    }

    /// <summary>
    /// The pattern is anchored at both ends, so the whole file name must match, including the fixed
    /// digit counts and the .xml extension.
    /// </summary>
    [GeneratedRegex(@"^7700\d{2}92-06-\d{6}-\d{3}-\d{8}\.xml$")]
    private static partial Regex XmlFileNameRegex();
}
