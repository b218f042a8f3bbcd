/*
 * Imports an expertise package from a zip file on disk. The file is copied to a uniquely named
 * temp file, opened with a password, and its package.xml is deserialized. If a package already
 * exists for the same exam Id, expert Id and PPE, the upload is rejected unless the command allows
 * overwriting; in that case the old rows are removed in the same database transaction that saves
 * the newly mapped model. After the commit, the old folder is deleted, the .ogg entries are
 * extracted to the new package folder and audio peaks are built. The temp copy is deleted on every
 * exit from the try block.
 */
using Ionic.Zip;
using LORVENIA.Bll.Enums;
using LORVENIA.Bll.Services.Audio;
using LORVENIA.Bll.Services.Mapping;
using LORVENIA.Common.ErrorHandling;
using LORVENIA.Common.ErrorHandling.StationsError;
using LORVENIA.Common.Exceptions;
using LORVENIA.Common.Services;
using LORVENIA.Common.Services.Paths;
using LORVENIA.Common.XmlModels.Expertise;
using LORVENIA.Dal.Repositories.Interfaces;
using MediatR;
using Microsoft.Extensions.Logging;
using System.Text;
using System.Xml.Serialization;

namespace LORVENIA.Bll.Features.Expertise.Upload;

public class UploadExpertisePackageHandler
    : IRequestHandler<UploadExpertisePackageCommand, UploadExpertisePackageResult>
{
    private const string ZipPassword = "ZIP_PASSWORD_PLACEHOLDER";

    private readonly IExpertisePackageRepository _repository;
    private readonly ICriteriaRepository _criteriaRepository;
    private readonly ILogger<UploadExpertisePackageHandler> _logger;
    private readonly string _uploadTempPath;
    private readonly IPathService _pathService;
    private readonly IParticipantAudioPeaksService _peaksService;
    private readonly Is9DbContext _db;

    public UploadExpertisePackageHandler(
        Is9DbContext db,
        IExpertisePackageRepository repository,
        ICriteriaRepository criteriaRepository,
        IPathService pathService,
        IParticipantAudioPeaksService peaksService,
        ILogger<UploadExpertisePackageHandler> logger)
    {
        _db = db;
        _repository = repository;
        _criteriaRepository = criteriaRepository;
        _logger = logger;
        _pathService = pathService;

        // The upload folder is resolved once per handler instance and created if absent, so temp
        // copies can be written later without further checks.
        _uploadTempPath = _pathService.GetUploadFolder();
        _peaksService = peaksService;
        if (!Directory.Exists(_uploadTempPath))
            Directory.CreateDirectory(_uploadTempPath);
    }

    public async Task<UploadExpertisePackageResult> Handle(
        UploadExpertisePackageCommand request,
        CancellationToken cancellationToken)
    {
        // Both checks come before the try block, so a rejected request creates no temp file and
        // its ValidationException skips the outer catch and finally.
        if (string.IsNullOrWhiteSpace(request.Path))
        {
            _logger.LogWarning("Path is empty.");
            throw ErrorRegistry.Common.System.ValidationError.Throw<ValidationException>("Путь не найден");
        }

        if (!File.Exists(request.Path))
        {
            _logger.LogWarning("File not found: {Path}", request.Path);
            throw ErrorRegistry.Common.System.ValidationError.Throw<ValidationException>("Файл не найдет по пути: " + request.Path);
        }

        var fileName = Path.GetFileName(request.Path);
        // The "N" Guid prefix gives 32 hex digits without hyphens, so two uploads of files with
        // the same name get different temp paths.
        var tempZipPath = Path.Combine(_uploadTempPath, $"{Guid.NewGuid():N}_{fileName}");

        try
        {
            // 1) Копируем архив во временную папку
            await CopyFileToTempAsync(request.Path, tempZipPath, cancellationToken);

            // 2) Читаем ZIP с ключом
            using var zip = ZipFile.Read(tempZipPath);
            // The password is set right after opening, before TryParsePackageXml and
            // ExtractAudioFiles read entries through this same ZipFile.
            zip.Password = PasswordProtector.Encrypt(ZipPassword);

            // 3) Ищем package.xml и десериализуем в DTO
            if (!TryParsePackageXml(zip, out var xml))
            {
                // A missing, unreadable or malformed package.xml ends up here as ReadXmlError,
                // because TryParsePackageXml catches its own exceptions and returns false.
                throw ErrorRegistry.Common.System.ReadXmlError.Throw<ConflictException>();
            }


            // 4) Проверка коллизий (с учётом PPE)
            var exists = await _repository.ExamExistsAsync(
                examExternalId: xml.Exam.Id, // внешний Id экзамена
                expertId: xml.Expert.Id,
                ppe: xml.Exam.Ppe, // <-- важно: участвует в ключе
                cancellationToken: cancellationToken
            );

            // When the package exists and overwriting is allowed, control falls through to the
            // transaction, where the old package is removed.
            if (exists && !request.OverwriteAllowed)
            {
                _logger.LogWarning("Conflict detected for PackageId={PackageId}, ExamId={ExamId}", xml.Id,
                    xml.Exam.Id);
                throw ErrorRegistry.Expertise.Package.AlreadyExists.Throw<ConflictException>();
            }

            // 5) Перезапись: если нужно — удаляем старый пакет. The removal is committed only with
            // the new package, and the old folder is deleted after that.
            await using var transaction = await _db.Database.BeginTransactionAsync(cancellationToken);
            // A null result means nothing was replaced, which also skips the folder deletion after
            // the commit.
            var oldPackageFolder = await HandleOverwriteIfNeededAsync(
                examExternalId: xml.Exam.Id,
                expertId: xml.Expert.Id,
                ppe: xml.Exam.Ppe, // <-- прокидываем PPE
                cancellationToken);

            // 6) Маппинг XML-DTO ➜ DB-модели
            var criteria = await _criteriaRepository.GetAllAsync();

            var model =
                MapperService
                    .MapToDbModel(xml, criteria);

            // 7) Сохраняем пакет
            try
            {
                await _repository.AddAsync(model, cancellationToken);
                await _repository.SaveChangesAsync(cancellationToken);
                // If add, save or commit throws, the transaction is disposed without a commit, so
                // the removal of the old package is rolled back together with the new insert.
                await transaction.CommitAsync(cancellationToken);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Conflict detected for PackageId={PackageId}, ExamId={ExamId}", xml.Id,
                    xml.Exam.Id);
                // Every failure while saving or committing, whatever its cause, is reported as
                // SaveDbError carrying the source file name.
                throw ErrorRegistry.Common.System.SaveDbError.Throw<ConflictException>(fileName);
            }
            
            
            // The old folder is deleted before extraction, so if the replaced package had the same
            // Id as the new one, its folder is cleared and then refilled.
            if (oldPackageFolder != null && Directory.Exists(oldPackageFolder))
                Directory.Delete(oldPackageFolder, recursive: true);

            // 8) Извлекаем аудио и строим пик-данные
            var packageFolder = _pathService.GetExpertisePackageFolder(xml.Id);
            // Extraction and peak building run after the commit, so if either throws, the new
            // package rows stay saved while the caller still gets an error.
            ExtractAudioFiles(zip, packageFolder);

            var peaksSummary = await _peaksService
                .BuildPeaksForPackageFolderAsync(model.Id, model.Exam.Id, packageFolder, cancellationToken);

            _logger.LogInformation(
                "Peaks build done. total={Total}, updated={Updated}, notFound={NotFound}, failed={Failed}",
                peaksSummary.TotalCandidates, peaksSummary.Updated, peaksSummary.SkippedNotFound,
                peaksSummary.Failed);

            // FileName is not assigned here, so it keeps its empty default.
            return new UploadExpertisePackageResult
            {
                Status = UploadStatus.Success,
                UploadedExpertiseId = xml.Id
            };
        }
        catch (BaseCustomException)
        {
            // пробрасываем как есть
            throw;
        }
        catch (Exception ex)
        {
            // Any exception that is not a custom one becomes a generic UnexpectedError; the
            // details go only to the log.
            _logger.LogError(ex, "Unexpected error during upload handling.");
            throw ErrorRegistry.Common.System.UnexpectedError.Throw<ConflictException>($"Ошибка при загрузке экспертизы.");
        }
        finally
        {
            // The using-declared ZipFile is disposed when the try block ends, before this finally
            // runs, so its handle on the temp file is already released.
            TryDeleteFile(tempZipPath);
        }
    }

    /// <summary>
    /// FileMode.Create truncates any existing destination, FileShare.Read lets other readers keep
    /// the source open, and the copy uses a 1 MiB buffer.
    /// </summary>
    private static async Task CopyFileToTempAsync(string sourcePath, string destPath, CancellationToken ct)
    {
        await using var src = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read);
        await using var dst = new FileStream(destPath, FileMode.Create, FileAccess.Write, FileShare.None);
        await src.CopyToAsync(dst, /*bufferSize:*/ 1024 * 1024, ct);
    }

    private bool TryParsePackageXml(ZipFile zip, out ExpertisePackageXml? xml)
    {
        xml = null;
        try
        {
            // Takes the first entry whose file name part is package.xml, ignoring case, in any
            // folder of the archive.
            var entry = zip.FirstOrDefault(e =>
                Path.GetFileName(e.FileName).Equals("package.xml", StringComparison.OrdinalIgnoreCase));
            if (entry == null)
            {
                _logger.LogWarning("package.xml not found in ZIP.");
                return false;
            }

            using var ms = new MemoryStream();
            entry.Extract(ms);
            ms.Position = 0;
            // UTF-16 little-endian is only the fallback; a byte order mark, when present, selects
            // the encoding instead.
            using var reader = new StreamReader(ms, Encoding.Unicode, detectEncodingFromByteOrderMarks: true);

            var ser = new XmlSerializer(typeof(ExpertisePackageXml));
            xml = (ExpertisePackageXml?)ser.Deserialize(reader);

            return true;
        }
        catch (Exception ex)
        {
            // Any failure, such as a wrong password or XML that does not fit ExpertisePackageXml,
            // is logged and reported as false.
            _logger.LogWarning(ex, "Failed to parse package.xml.");
            return false;
        }
    }

    /// <summary>
    /// Removes the existing package's rows in the caller's transaction and returns its folder, which
    /// the caller deletes once the new package is saved; null when there is none.
    /// </summary>
    private async Task<string?> HandleOverwriteIfNeededAsync(Guid examExternalId, int expertId, string ppe,
        CancellationToken cancellationToken)
    {
        var packageId = await _repository.GetPackageIdByExamInfoAsync(examExternalId, expertId, ppe, cancellationToken);

        // Guid.Empty is treated the same as no existing package.
        if (packageId == null || packageId.Value == Guid.Empty)
            return null;

        _logger.LogInformation("Overwriting existing package {PackageId}", packageId);

        await _repository.RemoveByIdAsync(packageId.Value, cancellationToken);
        // Saving here flushes the deletion inside the open transaction before the new package is
        // added, while keeping it uncommitted.
        await _repository.SaveChangesAsync(cancellationToken);

        return _pathService.GetExpertisePackageFolder(packageId.Value);
    }

    private void ExtractAudioFiles(ZipFile zip, string destinationFolder)
    {
        Directory.CreateDirectory(destinationFolder);

        // Folder paths inside the archive are dropped, so entries with the same .ogg name in
        // different folders are written to one file and the later one wins.
        foreach (var entry in zip)
        {
            var name = Path.GetFileName(entry.FileName);
            if (string.IsNullOrWhiteSpace(name)) continue;
            if (name.Equals("package.xml", StringComparison.OrdinalIgnoreCase)) continue;

            // Берём только .ogg
            if (!name.EndsWith(".ogg", StringComparison.OrdinalIgnoreCase)) continue;

            // File.Create overwrites a file of the same name left in the folder.
            using var fs = File.Create(Path.Combine(destinationFolder, name));
            entry.Extract(fs);
        }

        _logger.LogInformation("Extracted audio/files to {Folder}", destinationFolder);
    }

    /// <summary>
    /// Cleanup is best effort: a failed delete is only logged and never masks the handler's own
    /// result or exception.
    /// </summary>
    private void TryDeleteFile(string path)
    {
        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to delete temp file: {Path}", path);
        }
    }
}
