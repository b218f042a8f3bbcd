/*
 * Imports an exam and its participants from an XML file on local disk into the database. The
 * request path is checked for being blank and for an existing file. The file name must match a
 * fixed pattern before the content is read. The content is parsed into an exam entity with
 * participant entities, and rejected if another exam has the same date, region, Msu and Ppe. Only
 * then is it added and saved. Each failing step logs a warning and throws a registry error.
 */
using LORVENIA.Bll.Features.Exam.UploadExam;
using LORVENIA.Common.Dal.Entities;
using LORVENIA.Common.ErrorHandling;
using LORVENIA.Common.ErrorHandling.StationsError;
using LORVENIA.Common.Exceptions;
using LORVENIA.Common.Extensions;
using LORVENIA.Common.Services.Xml;
using LORVENIA.Dal;
using LORVENIA.Dal.Models;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System.Text.RegularExpressions;

namespace LORVENIA.Bll.Features.Exam.UploadExam;

public partial class UploadExamXmlHandler(
    Is9DbContext db,
    ILogger<UploadExamXmlHandler> logger) : IRequestHandler<UploadExamXmlCommand, UploadExamXmlResult>
{
    /// <summary>
    /// The match is on the file name only, is case-sensitive and anchored at both ends. It needs a
    /// fixed leading digit run, two free digits, a fixed "92-06-" segment, then hyphen-separated
    /// groups of 6, 3 and 8 digits and a lowercase ".xml".
    /// </summary>
    [GeneratedRegex(@"^7700\d{2}92-06-\d{6}-\d{3}-\d{8}\.xml$")]
    private static partial Regex XmlFileNameRegex();

    public async Task<UploadExamXmlResult> Handle(UploadExamXmlCommand request, CancellationToken cancellationToken)
    {
        // 1. проверка пути к файлу
        if (string.IsNullOrWhiteSpace(request.Path))
        {
            logger.LogWarning("Передан пустой путь");
            throw ErrorRegistry.Common.System.ValidationError.Throw<ValidationException>("Передан пустой путь");
        }

        // 2. проверка наличия файла
        if (!File.Exists(request.Path))
        {
            logger.LogWarning("По указанному пути {Path} отсутствует файл", request.Path);
            throw ErrorRegistry.Common.System.ValidationError.Throw<ValidationException>($"По указанному пути {request.Path} отсутствует файл");
        }

        // 3. проверка формата имени файла
        string fileName = Path.GetFileName(request.Path);
        if (!XmlFileNameRegex().IsMatch(fileName))
        {
            logger.LogWarning("Имя файла не соответствует требуемому формату");
            throw ErrorRegistry.Common.System.ValidationError.Throw<ValidationException>("Имя файла не соответствует требуемому формату");
        }

        string content;
        try
        {
            // FileShare.Read still lets other readers open the file. Any failure opening or
            // reading becomes ReadFileError, including a file removed after the existence check.
            await using FileStream fs = new(request.Path, FileMode.Open, FileAccess.Read, FileShare.Read);
            using StreamReader reader = new(fs);
            content = await reader.ReadToEndAsync(cancellationToken);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Ошибка при чтении файла");
            throw ErrorRegistry.Common.System.ReadFileError.Throw<ConflictException>();
        }

        Dal.Models.Exam exam;
        // Parsing and mapping share one catch, so any exception from either is reported as
        // ReadXmlError.
        try
        {
            ExamBase examDto = XmlParsingService.ParseExam(content);
            // Each participant gets ExamId from the parsed exam Id. HasAudio starts false and
            // package, variant and marks start empty. Under the status rules, such a participant
            // then needs a Status before the exam can be published.
            exam = new Dal.Models.Exam
            {
                Id = examDto.Id,
                Region = examDto.Region,
                Ppe = examDto.Ppe,
                Msu = examDto.Msu,
                SubjectCode = examDto.SubjectCode,
                SubjectName = examDto.SubjectName,
                ExamDate = examDto.ExamDate,
                SchoolName = examDto.SchoolName,
                Participants = examDto.Participants
                    .Select(p => new Participant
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
                        HasAudio = false,
                        ExpertisePackageId = null,
                        VariantId = null,
                        Marks = [],
                        IsLowScore = p.IsLowScore,
                    }).ToList(),
                ExpertisePackages = [],
                ExamVariants = []
            };
        }
        catch (Exception e)
        {
            logger.LogWarning(e, "Ошибка разбора XML");
            throw ErrorRegistry.Common.System.ReadXmlError.Throw<ConflictException>();
        }

        // 4. проверка на дубли
        if (await db.Exams
                .AnyAsync(e =>
                    e.ExamDate == exam.ExamDate &&
                    e.Region == exam.Region &&
                    e.Msu == exam.Msu &&
                    e.Ppe == exam.Ppe, cancellationToken))
        {
            logger.LogWarning("Попытка загрузить дубликат экзамена");
            throw ErrorRegistry.Management.Exam.AlreadyExists.Throw<ConflictException>();
        }

        // Save failures, such as a key clash on an already stored exam or participant Id, are
        // reported as SaveDbError.
        try
        {
            db.Exams.Add(exam);
            await db.SaveChangesAsync(cancellationToken);
        }
        catch (Exception e)
        {
            logger.LogWarning(e, "Ошибка при сохранении даты ИС-9 в БД");
            throw ErrorRegistry.Common.System.SaveDbError.Throw<ConflictException>();
        }

        // Only success is returned here, since every failure leaves by exception. FileName holds
        // the bare name, without the directory.
        return new UploadExamXmlResult
        {
            Status = UploadExamXmlStatus.Success,
            FileName = fileName
        };
    }
}
