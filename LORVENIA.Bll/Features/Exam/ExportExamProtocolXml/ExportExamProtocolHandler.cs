/*
 * Builds an XML protocol for one exam and writes it to a file in the download folder or a folder
 * given in the request. Handle loads the exam with its expertise packages, experts, participants,
 * marks, criteria and variants, and separately loads participants with no package. It turns these
 * into a ProtocolExportDto and serializes it to a temporary file. If no participant is still
 * waiting for upload, it sets the exam status to Called. Then it replaces any earlier file of the
 * same name with the temporary file, and returns the final path and name.
 */
using LORVENIA.Bll.Features.Exam.ExportExamProtocolXml.Models;
using LORVENIA.Common.Dal.Extensions;
using LORVENIA.Common.ErrorHandling;
using LORVENIA.Common.Exceptions;
using LORVENIA.Common.Services.Paths;
using LORVENIA.Common.XmlModels.Protocol;
using LORVENIA.Dal;
using LORVENIA.Dal.Enums;
using LORVENIA.Dal.Models;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System.Text;
using System.Xml.Serialization;
using ErrorRegistry = LORVENIA.Common.ErrorHandling.StationsError.ErrorRegistry;

namespace LORVENIA.Bll.Features.Exam.ExportExamProtocolXml
{
    /// <summary>
    /// Handles ExportExamProtocolQuery through MediatR and writes the protocol file as a side
    /// effect.
    /// </summary>
    public sealed class ExportExamProtocolHandler : IRequestHandler<ExportExamProtocolQuery, ExportProtocolResult>
    {
        private Dal.Is9DbContext _db;

        private IPathService _pathService;

        private ILogger<ExportExamProtocolHandler> _logger;

        public ExportExamProtocolHandler(
            Dal.Is9DbContext db,
            IPathService pathService,
            ILogger<ExportExamProtocolHandler> logger)
        {
            _db = db;
            _pathService = pathService;
            _logger = logger;
        }

        /// <summary>
        /// Returns the path and name of the written file, and throws NotFoundException for an
        /// unknown exam or ConflictException for any failure while building, writing or moving the
        /// file.
        /// </summary>
        public async Task<ExportProtocolResult> Handle(ExportExamProtocolQuery request, CancellationToken ct)
        {
            var result = new ExportProtocolResult();

            // AsNoTracking keeps this loaded graph out of the change tracker, so the later status
            // update must load the exam again.
            var exam = await _db.Exams
                .AsNoTracking()
                .Include(e => e.ExpertisePackages)
                    .ThenInclude(ep => ep.Expert)
                .Include(e => e.ExpertisePackages)
                    .ThenInclude(ep => ep.Participants)
                        .ThenInclude(p => p.Marks)
                            .ThenInclude(m => m.Criteria)
                .Include(e => e.ExpertisePackages)
                    .ThenInclude(ep => ep.Participants)
                        .ThenInclude(p => p.Variant)
                .AsSplitQuery() // включать связанные данные отдельными запросами (SELECT * FROM ... WHERE ...),
                                // которые сшиваются на клиенте (без декартова произведения)
                .FirstOrDefaultAsync(e => e.Id == request.ExamId, ct);

            // Thrown before the try block starts, so no temporary file exists yet and the general
            // error handling is not used.
            if (exam == null)
            {
                _logger.LogWarning("Дата ИС-9 не найдена. ExamId: {Id}", request.ExamId);
                throw ErrorRegistry.Management.Exam.NotFound.Throw<NotFoundException>();
            }

            // Participants with no expertise package go into a separate package. SkipVariant is
            // set and no variant is loaded for them, and they are sorted by surname, first name
            // and middle name just like package members.
            var notIncludedParticipants = await _db.Participants
                .AsNoTracking()
                .Where(p => p.ExamId == request.ExamId 
                    && p.ExpertisePackageId == null)
                .OrderBy(p => p.LastName)
                .ThenBy(p => p.FirstName)
                .ThenBy(p => p.MiddleName)
                .Select(p => new ParticipantProtocolItem
                {
                    Id = p.GlobalId,
                    FullName = p.LastName.BuildFio(p.FirstName, p.MiddleName),
                    RegNumber = p.RegNumber ?? "",
                    Status = (int?)p.Status,
                    AudiotryCode = p.Auditory,
                    Class = p.Class,
                    KimNumber = p.KimNumber,
                    Barcode = p.Barcode,
                    IsOvz = p.IsOvz,
                    LowScore = p.IsLowScore,
                    SkipVariant = true,
                    ExpertiseDuration = null
                })
                .ToListAsync(ct);

            // A BasePath in the request takes priority, and a missing folder is created so that
            // the FileStream below can open.
            var basePath = request.BasePath ?? _pathService.GetDownloadFolder();

            if (!Directory.Exists(basePath))
            {
                Directory.CreateDirectory(basePath);
                _logger.LogInformation("Создана папка: {basePath}", basePath);
            }

            // The name has the form ERP_region_ppe_subjectcode_examdate_now.xml, with ddMMyyyy for
            // the exam date and ddMMyyyyHHmmss for the export time. Two exports within the same
            // second get the same name.
            var fileName = $"ERP_{exam.Region}_{exam.Ppe}_{exam.SubjectCode}_{exam.ExamDate:ddMMyyyy}_{DateTime.Now:ddMMyyyyHHmmss}.xml";
            var fullPath = Path.Combine(basePath, fileName);
            // The XML is written to this path first and only moved to the final name once it is
            // complete.
            var tempPath = fullPath + ".tmp";

            // 3. ФОРМИРУЕМ ОБЪЕКТ (ИЗ УТОЧНЕННОГО XSD)
            try
            {
                var xmlDto = new ProtocolExportDto
                {
                    Region = exam.Region,
                    Ppe = exam.Ppe,
                    Msu = exam.Msu,
                    SubjectCode = exam.SubjectCode,
                    SubjectName = exam.SubjectName ?? "",
                    ExamDate = exam.ExamDate,
                    ExportDate = DateTime.Now
                };

                // Packages are written in Id order so that repeated exports list them in the same
                // sequence.
                foreach (var pkg in exam.ExpertisePackages.OrderBy(p => p.Id))
                {
                    var expertName = pkg.Expert.LastName.BuildFio(pkg.Expert.FirstName, pkg.Expert.MiddleName);
                    // An expert with a blank name gets "-", the same placeholder used for the
                    // package of unassigned participants.
                    if (string.IsNullOrWhiteSpace(expertName)) expertName = "-";

                    var expertiseDto = new ExpertiseExportDto
                    {
                        ExpertFullName = expertName
                    };

                    // Порядок элементов <participant> строго важен для xs:sequence
                    foreach (var p in pkg.Participants.OrderBy(x => x.LastName).ThenBy(x => x.FirstName).ThenBy(x => x.MiddleName))
                    {
                        var pFio = p.LastName.BuildFio(p.FirstName, p.MiddleName);
                        // Status becomes the numeric enum value, or stays null, and Variant is
                        // null when the participant has no variant.
                        var item = new ParticipantProtocolItem
                        {
                            Id = p.GlobalId,
                            FullName = pFio,
                            RegNumber = p.RegNumber ?? "",
                            // Статус приводим к int в соответствии с XSD xs:int
                            Status = p.Status.HasValue ? (int)p.Status.Value : null,
                            Variant = p.Variant?.Value,
                            AudiotryCode = p.Auditory,
                            Class = p.Class,
                            KimNumber = p.KimNumber,
                            Barcode = p.Barcode,
                            IsOvz = p.IsOvz,
                            LowScore = p.IsLowScore,
                            ExpertiseDuration = p.ExpertiseDuration,
                        };

                        // Сортируем оценки по внутреннему критерию Id, чтобы они шли ровно по порядку
                        // Если Criteria.Id = 0, используем порядковый номер в массиве
                        foreach (var m in p.Marks.OrderBy(m => m.Criteria.Id).Select((m, idx) => new
                        {
                            m.Criteria.Name,
                            OrderNum = m.Criteria.Id > 0 ? m.Criteria.Id : idx + 1,
                            Score = m.Value.GetValueOrDefault()
                        }))
                        {
                            // Marks are first sorted by Criteria.Id, then idx is taken from that
                            // sorted order. A positive Id is used as the number, and any other Id
                            // gets idx + 1. For Ids 0, 0, 3 the numbers are 1, 2, 3. A missing
                            // mark value becomes its type's default.
                            item.Scores.Add(new ScoreItem
                            {
                                Criterion = m.Name,
                                Number = m.OrderNum,
                                Value = m.Score
                            });
                        }

                        expertiseDto.Participants.Add(item);
                    }

                    xmlDto.ExpertisePackages.Add(expertiseDto);
                }

                // The extra package is added only when at least one unassigned participant exists,
                // so an empty "-" package never appears.
                if (notIncludedParticipants.Count > 0)
                {
                    xmlDto.ExpertisePackages.Add(new ExpertiseExportDto
                    {
                        ExpertFullName = "-",
                        Participants = notIncludedParticipants
                    });
                }
                else
                {
                    _logger.LogInformation("Не найдены участники, которых не нужно включать в экспертизу.");
                }

            var xmlSerializer = new XmlSerializer(typeof(ProtocolExportDto));
            // Passing false leaves out the byte order mark at the start of the file.
            var encoding = new UTF8Encoding(false);

            // FileMode.Create overwrites a leftover temporary file, and FileShare.None keeps other
            // readers out while the file is being written.
            await using (var fs = new FileStream(
                tempPath,
                FileMode.Create,
                FileAccess.Write,
                FileShare.None))
            {
                // The writer and stream are disposed when this block ends, which flushes and
                // closes the temporary file before the move below.
                using var writer = new StreamWriter(fs, encoding);
                xmlSerializer.Serialize(writer, xmlDto);
            }

            // An exam already marked Called skips this check and keeps its status.
            if (exam.ExamStatus != ExamStatus.Called)
            {
                // True when some participant of the exam has no ResultUploadedAt and either has no
                // status or has the Uploaded status.
                var resultsAlreadyUploaded = await _db.Participants
                    .AsNoTracking()
                    .AnyAsync(p => p.ExamId == request.ExamId
                        && p.ResultUploadedAt == null
                        && (p.Status == null || p.Status == ParticipantStatus.Uploaded), ct);

                // The exam is switched to Called only when no such participant remains.
                if (!resultsAlreadyUploaded)
                {
                    // Loaded again with tracking, because the earlier instance is not tracked and
                    // SaveChangesAsync would not notice changes to it.
                    var trackedExam = await _db.Exams
                        .AsTracking()
                        .FirstOrDefaultAsync(e => e.Id == request.ExamId, ct);

                    if (trackedExam != null)
                    {
                        trackedExam.ExamStatus = ExamStatus.Called;
                        await _db.SaveChangesAsync(ct);
                    }
                }
            }

            // File.Move here does not overwrite, so an existing file with the same final name is
            // removed first.
            if (File.Exists(fullPath))
                File.Delete(fullPath);

            File.Move(tempPath, fullPath);

                result.FilePath = fullPath;
                result.FileName = fileName;

            }
            catch (Exception ex)
            {
                // Covers failures in building the DTO, serializing, the status update and the file
                // move.
                _logger.LogError(ex, "Ошибка экспорта протокола");

                // Если ошибка произошла в момент записи или перемещения,
                // удаляем временный файл, чтобы не оставлять мусор
                if (File.Exists(tempPath))
                {
                    // A failure to delete the temporary file is only logged, so the original
                    // exception still leads to the throw below.
                    try { File.Delete(tempPath); }
                    catch (Exception deleteEx) { _logger.LogError(deleteEx, "Не удалось удалить файл по пути {tempPath}", tempPath); }
                }

                result.Errors.Add($"Ошибка экспорта протокола: {ex.Message}");
                // The caller receives a ConflictException with a general message, and the details
                // of the original exception are only logged.
                throw ErrorRegistry.Common.System.UnexpectedError.Throw<ConflictException>("Ошибка экспорта протокола");
            }

            // Reached only on success, with FilePath and FileName both set.
            return result;
        }
    }
}
