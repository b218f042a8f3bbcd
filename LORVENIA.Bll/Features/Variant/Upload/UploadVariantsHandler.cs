/*
 * Replaces the stored variant list of one exam with the variant numbers read from an uploaded .dat
 * file. The handler checks the path, that the file exists and its extension, then loads the exam
 * with its variants tracked. It parses the file as base64 text that decodes to UTF-8 XML shaped
 * like ExamVariantsDto, and requires the file's day and subject code to match the exam. It then
 * compares the distinct file numbers, as strings, with the stored values, and in one transaction
 * deletes the missing values, inserts the new ones and marks the exam VariantsLoaded. Any parse
 * failure is reported as a validation error that names the expected file pattern.
 */
using System.Text;
using System.Xml.Serialization;
using LORVENIA.Bll.Infrastructure.Abstractions;
using LORVENIA.Common;
using LORVENIA.Common.Dal.Entities;
using LORVENIA.Common.ErrorHandling;
using LORVENIA.Common.ErrorHandling.StationsError;
using LORVENIA.Common.Exceptions;
using LORVENIA.Dal;
using LORVENIA.Dal.Enums;
using LORVENIA.Dal.Models;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace LORVENIA.Bll.Features.Variant.Upload;

/// <summary>
/// Path is a file system path that the handler opens directly with File APIs.
/// </summary>
public sealed record UploadVariantsCommand(Guid ExamId, string Path) : IRequest<UploadExamResult>;

/// <summary>
/// Added and Removed are the sizes of the two difference lists, TotalAfter is counted from the
/// database after commit, and ExamDate is the file's date with the time dropped.
/// </summary>
public record UploadExamResult(Guid ExamId, int SubjectCode, DateTime ExamDate, int Added, int Removed, int TotalAfter);

public sealed class UploadExamVariants
{
    /// <summary>
    /// XML shape expected after base64 decoding: an ExamVariants root with SubjectCode, ExamDate
    /// and a Variants element that wraps integer Variant items.
    /// </summary>
    [XmlRoot("ExamVariants")]
    public sealed class ExamVariantsDto
    {
        [XmlElement("SubjectCode")] public int SubjectCode { get; set; }

        [XmlElement("ExamDate")] public DateTime ExamDate { get; set; }

        [XmlArray("Variants")]
        [XmlArrayItem("Variant")]
        public int[] Variants { get; set; } = Array.Empty<int>();
    }

    /// <summary>
    /// The tracked exam loaded here and the transaction below use the same db instance, so the
    /// removals and the status change apply to the loaded entities.
    /// </summary>
    public sealed class UploadExamHandler(Is9DbContext db, ILogger<UploadExamHandler> logger)
        : IRequestHandler<UploadVariantsCommand, UploadExamResult>
    {
        public async Task<UploadExamResult> Handle(UploadVariantsCommand request, CancellationToken ct)
        {
            if (string.IsNullOrWhiteSpace(request.Path))
            {
                logger.LogWarning($"Путь к файлу вариантов не передан.");

                throw ErrorRegistry.Common.System.ValidationError.Throw("Путь к файлу вариантов не передан.");
            }

            if (!File.Exists(request.Path))
            {
                logger.LogWarning($"Файл вариантов не найден: {{path}}", request.Path);

                throw ErrorRegistry.Common.System.ValidationError.Throw($"Файл вариантов не найден: {request.Path}");
            }

            var ext = Path.GetExtension(request.Path);
            // The comparison ignores case, so ".DAT" passes; only the name is checked here, and
            // the content is checked by parsing.
            if (!ext.Equals(".dat", StringComparison.OrdinalIgnoreCase))
            {
                logger.LogWarning("Ожидается файл вариантов с расширением .dat, а обнаружен с расширением {ext}", ext);

                throw ErrorRegistry.Common.System.ValidationError.Throw(
                    "Ожидается файл вариантов с расширением .dat.");
            }

            // Tracking is needed so that the variants picked for removal are tracked entities that
            // RemoveRange can delete, and so that the ExamStatus change is saved.
            var exam = await db.Exams
                .AsTracking()
                .Include(x => x.ExamVariants)
                .FirstOrDefaultAsync(x => x.Id == request.ExamId, ct);

            if (exam is null)
            {
                logger.LogWarning($"Дата ИС-9 {{examId}} не найдена.", request.ExamId);

                throw ErrorRegistry.Management.Exam.NotFound.Throw();
            }


            // The file is parsed only after the exam is found, so a missing exam reports NotFound
            // even when the file is bad.
            var dto = await ParseVariantsDatAsync(request.Path, ct);

            // Only the day part is compared, so a file time of 09:30 and a stored time of 00:00 on
            // the same day still match.
            if (dto.ExamDate.Date != exam.ExamDate.Date ||
                dto.SubjectCode != exam.SubjectCode)
            {
                logger.LogWarning(
                    $"Файл с вариантами не соответствует текущей дате ИС-9. Дата экзамена(dto): {{dtoExamDate}}, дата экзамена в бд: {{examDate}}, dto.SubjectCode:{{subjectCodeDto}}, examSubjectCode: {{subjectCodeExam}}",
                    dto.ExamDate.ToString("dd-MM-yyyy"), exam.ExamDate.ToString("dd-MM-yyyy"), dto.SubjectCode,
                    exam.SubjectCode);

                throw ErrorRegistry.Management.Exam.InvalidExamVariantAndDate.Throw();
            }

            // An empty array here leads to every stored variant being removed below.
            var valuesInFile = dto.Variants;


            // Sorting happens on the ints before conversion, so [12, 3, 12] becomes ["3", "12"] in
            // numeric order; strings are used because ExamVariant.Value is compared as text.
            var normalized = valuesInFile
                .Distinct()
                .OrderBy(v => v)
                .Select(v => v.ToString())
                .ToArray();

            var existingValues = exam.ExamVariants.Select(v => v.Value).ToHashSet();
            var newSet = new HashSet<string>(normalized);

            // For example, stored {"3","5"} and file {3,7} remove "5" and add "7", and "3" stays
            // untouched.
            var toRemove = exam.ExamVariants.Where(v => !newSet.Contains(v.Value)).ToList();
            var toAdd = normalized
                .Where(v => !existingValues.Contains(v))
                .Select(v => new ExamVariant
                {
                    ExamId = exam.Id,
                    Value = v
                })
                .ToList();


            // The removal, the insert and the status change commit together; the rollback uses
            // CancellationToken.None so a cancelled request still rolls back.
            using var tx = await db.Database.BeginTransactionAsync(ct);
            try
            {
                if (toRemove.Count > 0)
                    db.ExamVariants.RemoveRange(toRemove);

                if (toAdd.Count > 0)
                    await db.ExamVariants.AddRangeAsync(toAdd, ct);

                // The status is set even when both lists are empty.
                exam.ExamStatus = ExamStatus.VariantsLoaded;

                await db.SaveChangesAsync(ct);
                await tx.CommitAsync(ct);
            }
            catch (Exception ex)
            {
                await tx.RollbackAsync(CancellationToken.None);
                logger.LogError(ex, "Ошибка при сохранении вариантов для даты ИС-9 {ExamId}", exam.Id);

                throw ErrorRegistry.Common.System.SaveDbError.Throw();
            }

            var totalAfter = await db.ExamVariants.CountAsync(x => x.ExamId == exam.Id, ct);

            return new UploadExamResult(exam.Id, dto.SubjectCode, dto.ExamDate.Date, toAdd.Count, toRemove.Count,
                totalAfter);
        }

        //расшифровка
        private async Task<ExamVariantsDto> ParseVariantsDatAsync(string path, CancellationToken ct)
        {
            var fileName = Path.GetFileName(path);

            try
            {
                // The whole file is read as text with BOM detection, then decoded from base64 and
                // then from UTF-8 bytes.
                await using var fs = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read);
                using var reader = new StreamReader(fs, Encoding.UTF8, true);

                var base64 = await reader.ReadToEndAsync(ct);
                // Text that is not valid base64 throws here and is handled by the catch below.
                var bytes = Convert.FromBase64String(base64);
                var xml = Encoding.UTF8.GetString(bytes);

                var serializer = new XmlSerializer(typeof(ExamVariantsDto));
                using var sr = new StringReader(xml);

                // The serializer throws on malformed XML or a wrong root, and those errors are
                // handled by the catch below.
                var obj = serializer.Deserialize(sr) as ExamVariantsDto;
                if (obj is null)
                {
                    logger.LogWarning("Не удалось десериализовать XML.");
                    throw ErrorRegistry.Common.System.ReadXmlError.Throw();
                }

                return obj;
            }
            catch (Exception e)
            {
                // Any exception raised in the try block, including the ReadXmlError above, is
                // replaced here by a ValidationError whose message names the expected
                // variants_ДД_ММ_ГГГГ.dat pattern.
                var displayName = string.IsNullOrWhiteSpace(fileName) ? "<unknown>" : fileName;

                var sb = new StringBuilder();
                sb.AppendLine(
                    $"Убедитесь, что загружаемый файл {displayName} является файлом вариантов. ");
                sb.AppendLine("variants_ДД_ММ_ГГГГ.dat, где ДД_ММ_ГГГГ - дата ИС-9");

                logger.LogError(e, "{temp}", sb.ToString());

                throw ErrorRegistry.Common.System.ValidationError.Throw(sb.ToString());
            }
        }
    }
}
