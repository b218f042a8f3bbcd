/*
 * Attaches a manually uploaded .ogg recording to a participant of an existing expertise package.
 * Checks run first, in this order: path, file, extension, package row, participant by GlobalId, no
 * earlier manual upload, and package folder on disk. Inside one database transaction, the file is
 * copied to manual/<GlobalId>.ogg, the participant's transcoded audio record is deactivated, and a
 * Manual record is created or reactivated and filled with peak data. The participant is then
 * flagged. On any failure the transaction is rolled back and the copied file is removed.
 */
using LORVENIA.Bll.Services.Audio;
using LORVENIA.Common.ErrorHandling;
using LORVENIA.Common.ErrorHandling.StationsError;
using LORVENIA.Common.Exceptions;
using LORVENIA.Common.Services.Paths;
using LORVENIA.Dal;
using LORVENIA.Dal.Enums;
using LORVENIA.Dal.Models;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace LORVENIA.Bll.Features.Expertise.UploadAudioManual;

public sealed class UploadManualAudioHandler : IRequestHandler<UploadManualAudioCommand, UploadManualAudioResult>
{
    // Разрешённые форматы
    private static readonly HashSet<string> AllowedExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".ogg"
    };

    private readonly Is9DbContext _context;
    private readonly ILogger<UploadManualAudioHandler> _logger;
    private readonly IPathService _pathService;
    private readonly IParticipantAudioPeaksService _peaksService;

    public UploadManualAudioHandler(Is9DbContext context, IPathService pathService,
        IParticipantAudioPeaksService peaksService, ILogger<UploadManualAudioHandler> logger)
    {
        _context = context;
        _pathService = pathService;
        _peaksService = peaksService;
        _logger = logger;
    }

    public async Task<UploadManualAudioResult> Handle(UploadManualAudioCommand request, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(request.Path))
        {
            _logger.LogWarning("Путь к файлу не передан.");
            throw ErrorRegistry.Common.System.ValidationError.Throw<ValidationException>("Путь к файлу не передан.");
        }

        // 1) Проверка исходника
        string sourceFullPath;
        try
        {
            // GetFullPath resolves a relative path against the process's current directory and
            // throws on malformed input, which becomes a ValidationException here.
            sourceFullPath = Path.GetFullPath(request.Path);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Некорректный путь к файлу.");
            throw ErrorRegistry.Common.System.ValidationError.Throw<ValidationException>("Некорректный путь к файлу.");
        }

        if (!File.Exists(sourceFullPath))
        {
            _logger.LogWarning("Файл не найден по указанному пути.");
            throw ErrorRegistry.Common.System.ValidationError.Throw<ValidationException>("Файл не найден по указанному пути.");
        }

        var ext = Path.GetExtension(sourceFullPath);
        // The comparer ignores case, so "x.OGG" passes while "x.mp3" or a file with no extension
        // is rejected.
        if (!AllowedExtensions.Contains(ext))
        {
            _logger.LogWarning("Недопустимый формат файла. Расширение файла: {ext}.", ext);
            throw ErrorRegistry.Common.System.ValidationError.Throw<ValidationException>(
                $"Недопустимый формат файла. Разрешено: {string.Join(", ", AllowedExtensions)}.");
        }

        // 2) Сущности
        var packageExists =
            await _context.ExpertisePackages.AnyAsync(ep => ep.Id == request.ExpertisePackageId, ct);
        if (!packageExists)
        {
            _logger.LogWarning("Upload manual audio: package not found {PackageId}",
                request.ExpertisePackageId);
            throw ErrorRegistry.Expertise.Package.NotFound.Throw<NotFoundException>();
        }

        var participant = await _context.Participants
            .FirstOrDefaultAsync(p => p.GlobalId == request.ParticipantGlobalId, ct);
        if (participant == null)
        {
            _logger.LogWarning("Upload manual audio: participant not found {GlobalId}",
                request.ParticipantGlobalId);
            throw ErrorRegistry.Expertise.Participant.NotFound.Throw<NotFoundException>();
        }

        // A participant can receive only one manual upload; while this flag is set, a later call
        // ends with ManualAudioAlreadyExists.
        if (participant.IsManualAudioUploaded)
        {
            _logger.LogWarning("Ручное аудио уже загружено для участника с id {GlobalId}",
                request.ParticipantGlobalId);
            throw ErrorRegistry.Expertise.Package.ManualAudioAlreadyExists.Throw<ConflictException>();
        }

        // 3) Папки и пути
        var packageFolder = _pathService.GetExpertisePackageFolder(request.ExpertisePackageId);
        // The folder must already exist (for example, from a package import); only its "manual"
        // subfolder is created here.
        if (!Directory.Exists(packageFolder))
        {
            _logger.LogWarning("Не найдена папка экспертизы с id {ExpertisePackageId}",
                request.ExpertisePackageId);
            throw ErrorRegistry.Expertise.Package.NotFound.Throw<NotFoundException>();
        }

        var manualDir = Path.Combine(packageFolder, "manual");
        Directory.CreateDirectory(manualDir);

        var targetFullPath = Path.Combine(manualDir, $"{request.ParticipantGlobalId}.ogg");
        // The source file's own name is kept for the participant and the result, while the stored
        // copy is always renamed to <GlobalId>.ogg.
        var originalName = Path.GetFileName(sourceFullPath);
        // Path.Combine uses the platform separator, so the replace keeps the stored path as
        // "manual/<GlobalId>.ogg" on every OS.
        var relativePath = Path.Combine("manual", $"{request.ParticipantGlobalId}.ogg")
            .Replace('\\', '/');

        // 4) Транзакция
        await using var tx = await _context.Database.BeginTransactionAsync(ct);
        try
        {
            // a) Копирование
            await using (var src =
                         new FileStream(sourceFullPath, FileMode.Open, FileAccess.Read, FileShare.Read))
            await using (var dst = new FileStream(targetFullPath, FileMode.Create, FileAccess.Write,
                             FileShare.None))
            {
                // FileMode.Create overwrites an existing file at the target path; if a later step
                // fails, the catch deletes that file.
                await src.CopyToAsync(dst, ct);
            }

            // b) Загружаем записи участника (ручную и авто)
            var activeAudios = await _context.Set<ParticipantAudio>()
                .Where(a => a.ParticipantId == participant.Id
                            && (a.Kind == ParticipantAudioKind.OriginalTranscode || a.Kind == ParticipantAudioKind.Manual))
                .ToListAsync(ct);

            // Деактивируем авто
            var auto = activeAudios.FirstOrDefault(a => a.Kind == ParticipantAudioKind.OriginalTranscode);
            if (auto != null)
                auto.IsActive = false;

            // Находим/создаём ручную запись
            var manual = activeAudios.FirstOrDefault(a => a.Kind == ParticipantAudioKind.Manual);
            // Reusing an existing Manual record keeps its Id and CreatedAtUtc, and only refreshes
            // its file and peak fields.
            if (manual == null)
            {
                manual = new ParticipantAudio
                {
                    Id = Guid.NewGuid(),
                    ParticipantId = participant.Id,
                    Kind = ParticipantAudioKind.Manual,
                    IsActive = true,
                    CreatedAtUtc = DateTime.UtcNow
                };
                _context.Add(manual);
            }
            else
            {
                manual.IsActive = true;
            }

            manual.FileName = $"{request.ParticipantGlobalId}.ogg";
            manual.RelativePath = relativePath; // 'manual/<GlobalId>.ogg'

            participant.IsManualAudioUploaded = true;
            participant.ManualAudioFileName = originalName;

            // в) Пик-данные
            var res = _peaksService.ComputePeaksForFile(targetFullPath, 2000);
            manual.PeaksBlob = res.PeaksBlob;
            manual.PeaksSamples = res.PeaksSamples;
            manual.DurationSec = res.DurationSec;
            manual.FileSizeBytes = res.FileSizeBytes;
            manual.PeaksUpdatedAtUtc = DateTime.UtcNow;

            // Participant, audio records and peak data are saved in a single SaveChanges call, so
            // they are committed together.
            await _context.SaveChangesAsync(ct);
            await tx.CommitAsync(ct);

            _logger.LogInformation(
                "Manual audio saved and peaks built. ParticipantGlobalId={GlobalId}, AudioId={AudioId}",
                request.ParticipantGlobalId, manual.Id);

            return new UploadManualAudioResult
            {
                Success = true,
                FileName = originalName,
                ActiveAudioId = manual.Id
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Upload manual audio: failed.");
            // CancellationToken.None lets the rollback run even when the failure was caused by the
            // request's token being cancelled.
            await tx.RollbackAsync(CancellationToken.None);

            try
            {
                if (File.Exists(targetFullPath)) File.Delete(targetFullPath);
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Произошла ошибка при удалении файла.");
                // If the copied file cannot be removed, this error replaces the save error, so the
                // caller sees only the deletion failure.
                throw ErrorRegistry.Common.System.UnexpectedError.Throw<ConflictException>("Произошла ошибка при удалении файла.");
            }

            // Every failure inside the transaction, cancellation included, reaches the caller as
            // this generic ConflictException.
            throw ErrorRegistry.Common.System.UnexpectedError.Throw<ConflictException>("Произошла ошибка при сохранении файла.");
        }
    }
}
