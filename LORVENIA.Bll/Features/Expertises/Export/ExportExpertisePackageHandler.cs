/*
 * Exports one expertise package as an archive file. The package is loaded with its expert, exam
 * and participants, and an XML model is built from them. That model is written as package.xml into
 * a password-protected zip together with each participant's .ogg recording, first under a
 * temporary name and then moved to the final path. Only after the file is in place are the new
 * issue time and the exam's Sent status saved to the database. Any failure inside that block
 * deletes the temporary file and surfaces as a ConflictException.
 */
using LORVENIA.Bll.Features.Expertises.Export.Models;
using LORVENIA.Common.Dal.Entities;
using LORVENIA.Common.ErrorHandling.StationsError;
using LORVENIA.Common.ErrorHandling;
using LORVENIA.Common.Exceptions;
using LORVENIA.Common.Extensions;
using LORVENIA.Common.Services;
using LORVENIA.Common.Services.Paths;
using LORVENIA.Common.XmlModels.Expertise;
using LORVENIA.Dal.Enums;
using LORVENIA.Dal.Models;
using LORVENIA.Dal.Repositories.Interfaces;
using Ionic.Zip;
using MediatR;
using Microsoft.Extensions.Logging;
using LORVENIA.Dal;
using Microsoft.EntityFrameworkCore;
using System.Xml.Serialization;

namespace LORVENIA.Bll.Features.Expertises.Export
{

    /// <summary>
    /// Команда на экспорт экспертизы в пакет.
    /// </summary>
    /// <param name="ExpertisePackageId">Идентификатор экспертизы.</param>
    /// <param name="BasePath">Путь на диске, где следует сохранить пакет.</param>
    public sealed record ExportExpertisePackageQuery(
        Guid ExpertisePackageId,
        string? BasePath = null
    ) : IRequest<ExportExpertisePackageResult>;

    /// <summary>
    /// Обработчик команды на экспорт экспертизы в zip‑пакет с XML и аудиофайлами.
    /// </summary>
    public sealed class ExportExpertisePackageHandler
    : IRequestHandler<ExportExpertisePackageQuery, ExportExpertisePackageResult>
    {
        /// <summary>
        /// Сервис для работы с путями к файлам и папкам.
        /// </summary>
        private readonly IPathService _pathService;

        /// <summary>
        /// Логгер, используемый для записи информации и ошибок выполнения задач.
        /// </summary>
        private readonly ILogger<ExportExpertisePackageHandler> _logger;

        /// <summary>
        /// The package is queried with AsTracking, so the changes Handle makes to it and to its
        /// exam are written by the single SaveChangesAsync call at the end.
        /// </summary>
        private readonly Is9DbContext _db;

        /// <summary>
        /// Пароль для доступа к XML файлу.
        /// </summary>
        private const string ZipPassword = "12345678";

        public ExportExpertisePackageHandler(
            Is9DbContext db,
            IPathService pathService,
            ILogger<ExportExpertisePackageHandler> logger
        )
        {
            _pathService = pathService;
            _logger = logger;
            _db = db;
        }

        public async Task<ExportExpertisePackageResult> Handle(
            ExportExpertisePackageQuery request,
            CancellationToken ct)
        {
            var result = new ExportExpertisePackageResult();

            // 1. Загружаем Пакет экспертизы + навигации
            var pkg = await _db.ExpertisePackages
                .AsTracking()
                .Include(p => p.Expert)
                .Include(p => p.Exam)
                .Include(p => p.Participants)
                .FirstOrDefaultAsync(
                    p => p.Id == request.ExpertisePackageId, ct);

            // A missing package, exam or expert stops the export before any folder or file is
            // touched, each with its own NotFound error.
            if (pkg == null)
            {
                _logger.LogWarning("Экспертиза (пакет) {ExpertisePackageId} не найдена.", request.ExpertisePackageId);
                throw ErrorRegistry.Management.Package.NotFound.Throw<NotFoundException>();
            }

            // 3. Экзамен и эксперт
            var exam = pkg.Exam
                       ?? throw ErrorRegistry.Management.Package.ExamError.Throw<NotFoundException>();
            var expert = pkg.Expert
                         ?? throw ErrorRegistry.Management.Package.ExpertError.Throw<NotFoundException>();

            // 5. Вычисляем папку экспорта
            var dirBase = request.BasePath;
            // A null, empty or whitespace BasePath falls back to the download folder, and a
            // missing target folder is created.
            if (string.IsNullOrWhiteSpace(dirBase))
                dirBase = _pathService.GetDownloadFolder();
            if (!Directory.Exists(dirBase))
                Directory.CreateDirectory(dirBase);

            // 6. Временная метка
            var nowTime = DateTime.Now;

            // Создаем имя файла из фамилии и инициалов эксперта
            var fileName =
            $"{expert.LastName.RemoveSpaces()}" +
            $"{(string.IsNullOrEmpty(expert.FirstName) ? "" : expert.FirstName[0].ToString().RemoveSpaces())}" +
            $"{(string.IsNullOrEmpty(expert.MiddleName) ? "" : expert.MiddleName[0].ToString().RemoveSpaces())}" +
            $"_{exam.ExamDate:dd-MM-yyyy}_{nowTime:yyyyMMdd_HHmmss}.is9e";
            // The name is the expert's surname plus the initials of the first and middle names,
            // then the exam date and the current time to the second. Two exports of the same
            // expert and exam within one second therefore get the same name, and the later one
            // replaces the earlier.
            var fullPath = Path.Combine(dirBase, fileName);
            // The archive is written under a .tmp suffix, so a half-written file never carries the
            // final .is9e name.
            var tempPath = fullPath + ".tmp";

            // The issue time and status set here only change tracked entities in memory. If any
            // later step throws, SaveChangesAsync is not reached and these values are not saved by
            // this call.
            try
            {
                // 7. Фиксируем время выгрузки и статус (saved only once the package file exists)
                pkg.LastIssuedDateTime = DateTime.Now;
                // LastIssuedDateTime comes from a separate DateTime.Now call from nowTime, so the
                // time stored in the XML can differ slightly from the one in the file name.
                exam.ExamStatus = ExamStatus.Sent;

                // 4. Базовый список вариантов
                var examVariants = await _db.ExamVariants
                    .Where(v => v.ExamId == exam.Id)
                    .OrderBy(v => v.Value)
                    .Select(v => v.Value)
                    .ToListAsync(ct);

                // 8. Формируем XML‑объект (вся доменная модель)
                var xmlPackage = new ExpertisePackageXml
                {
                    Id = pkg.Id,
                    IssueDate = pkg.CreatedAt,
                    LastIssuedDateTime = pkg.LastIssuedDateTime,
                    Expert = new ExpertXml
                    {
                        Id = expert.Id,
                        FirstName = expert.FirstName,
                        MiddleName = expert.MiddleName ?? string.Empty,
                        LastName = expert.LastName
                    },
                    Exam = new ExamXml
                    {
                        Id = exam.Id,
                        Region = exam.Region.ToString(),
                        Ppe = exam.Ppe.ToString(),
                        Msu = exam.Msu.ToString(),
                        SubjectCode = exam.SubjectCode.ToString(),
                        SubjectName = exam.SubjectName ?? string.Empty,
                        ExamDate = exam.ExamDate,
                        Participants = pkg.Participants
                            .OrderBy(p => p.Id)
                            .Select(p => new ParticipantXml
                            {
                                Id = p.Id,
                                GlobalId = p.GlobalId,
                                FirstName = p.FirstName ?? string.Empty,
                                LastName = p.LastName ?? string.Empty,
                                MiddleName = p.MiddleName ?? string.Empty,
                                Class = p.Class ?? string.Empty,
                                Auditory = p.Auditory?.ToString() ?? string.Empty,
                                RegNumber = p.RegNumber ?? string.Empty,
                                IsOvz = p.IsOvz,
                                WorkMissed = !p.HasAudio,
                                ExpertiseDuration = p.ExpertiseDuration ?? 0
                            })
                            .ToList(),
                        Variants = examVariants
                    }
                };

                // 9. Пишем`.is9e`‑архив
                using (var zip = new ZipFile(System.Text.Encoding.UTF8))
                {
                    // Устанавливаем кодировку UTF-8 для имен файлов
                    zip.AlternateEncoding = System.Text.Encoding.UTF8;
                    // Entry names are always written in UTF-8, not only when they contain
                    // characters outside the default code page.
                    zip.AlternateEncodingUsage = ZipOption.Always;

                    // Устанавливаем пароль архива
                    zip.Password = PasswordProtector.Encrypt(ZipPassword);
                    // Zip64 extensions are used only when the archive's size or entry count
                    // requires them.
                    zip.UseZip64WhenSaving = Zip64Option.AsNecessary;

                    // 9.1. package.xml
                    var serializer = new XmlSerializer(typeof(ExpertisePackageXml));
                    using (var xmlMs = new MemoryStream())
                    {
                        // The XML is written as UTF-16 (Encoding.Unicode), and the serializer
                        // writes an XML declaration that matches that encoding.
                        var writer = new StreamWriter(xmlMs, System.Text.Encoding.Unicode);
                        try
                        {
                            serializer.Serialize(writer, xmlPackage);
                            // The flush moves buffered characters into the memory stream before
                            // its bytes are read.
                            await writer.FlushAsync(ct);
                        }
                        finally { await writer.DisposeAsync(); }
                        // Disposing the writer in the finally block also closes xmlMs.
                        // MemoryStream.ToArray still returns the bytes from a closed stream.
                        zip.AddEntry("package.xml", xmlMs.ToArray());
                    }

                    // 9.2. Папка с аудиофайлами (по ExamId)
                    var examFolder = _pathService.GetExamAudioFolder(exam.Id);
                    // Only participants marked HasAudio are included. The others appear in the XML
                    // with WorkMissed set to true.
                    foreach (var participant in pkg.Participants.Where(p => p.HasAudio))
                    {
                        var audioFolder = examFolder;
                        var audioPath = Path.Combine(audioFolder, $"{participant.GlobalId}.ogg");
                        // A recording that is not on disk is skipped without an error, even though
                        // the XML still shows the work as present. An empty directory argument
                        // places the file at the archive root.
                        if (File.Exists(audioPath))
                            zip.AddFile(audioPath, string.Empty);
                    }

                    // Saving to the temporary path happens while the ZipFile is still open. The
                    // using block then disposes it before the move.
                    zip.Save(tempPath);
                }

                // 10. Переименование/перемещение файла
                if (File.Exists(fullPath)) File.Delete(fullPath);
                // File.Move here does not overwrite, so any existing file at the final path is
                // deleted first.
                File.Move(tempPath, fullPath);
                result.FilePath = fullPath;
                result.FileName = fileName;
                // The database is updated only after the package file exists at its final path.
                await _db.SaveChangesAsync(ct);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Ошибка при экспорте");
                // Failing to delete the temporary file is only logged, so the original export
                // error is still the one raised.
                if (File.Exists(tempPath))
                {
                    try { File.Delete(tempPath); }
                    catch (Exception ex2)
                    { _logger.LogError(ex2, "Не удалось удалить файл {tempPath}", tempPath); }
                }
                result.Errors.Add("Ошибка при экспорте: " + ex.Message);
                // The original exception is logged above, while the exception thrown to the caller
                // carries only a generic export-failure message.
                throw ErrorRegistry.Common.System.UnexpectedError.Throw<ConflictException>("Ошибка при экспорте");
            }

            // This result is returned only on the success path, with FilePath and FileName set.
            return result;
        }
    }

}
