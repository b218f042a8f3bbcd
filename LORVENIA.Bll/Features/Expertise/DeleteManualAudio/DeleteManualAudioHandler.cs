using LORVENIA.Common.Services.Paths;
using LORVENIA.Dal.Enums;
using LORVENIA.Dal.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace LORVENIA.Bll.Features.Expertise.DeleteManualAudio;

/// <summary>
/// The reverse of UploadManualAudioHandler: deletes the manual file and its row, clears the
/// participant's flags and makes the package's own audio active again. Failures come back in the
/// result.
/// </summary>
public sealed class DeleteManualAudioHandler(Is9DbContext context, IPathService pathService, ILogger<DeleteManualAudioHandler> logger)
    : IRequestHandler<DeleteManualAudioCommand, DeleteManualAudioResult>
{
    /// <summary>
    /// Checks run in order: package, then participant by GlobalId, then the manual flag. Each
    /// failure returns its message before anything is changed.
    /// </summary>
    public async Task<DeleteManualAudioResult> Handle(DeleteManualAudioCommand request, CancellationToken ct)
    {
        if (!await context.ExpertisePackages.AnyAsync(ep => ep.Id == request.ExpertisePackageId, ct))
            return new DeleteManualAudioResult { ErrorMessage = "Пакет экспертизы не найден." };

        var participant = await context.Participants
            .FirstOrDefaultAsync(p => p.GlobalId == request.ParticipantGlobalId, ct);
        if (participant == null)
            return new DeleteManualAudioResult { ErrorMessage = "Участник не найден." };

        if (!participant.IsManualAudioUploaded)
            return new DeleteManualAudioResult { ErrorMessage = "Ручное аудио не загружено." };

        // Only the transcode and manual rows are loaded; rows of any other kind are left as they
        // are.
        var audios = await context.Set<ParticipantAudio>()
            .Where(a => a.ParticipantId == participant.Id
                        && (a.Kind == ParticipantAudioKind.OriginalTranscode || a.Kind == ParticipantAudioKind.Manual))
            .ToListAsync(ct);

        var manual = audios.FirstOrDefault(a => a.Kind == ParticipantAudioKind.Manual);
        var original = audios.FirstOrDefault(a => a.Kind == ParticipantAudioKind.OriginalTranscode);
        // Without a Manual row the path falls back to manual/{GlobalId}.ogg under the package
        // folder, so a file left without its row is still removed.
        var manualPath = Path.Combine(pathService.GetExpertisePackageFolder(request.ExpertisePackageId),
            manual?.RelativePath ?? Path.Combine("manual", $"{request.ParticipantGlobalId}.ogg"));

        if (manual != null)
            context.Remove(manual);
        if (original != null)
            original.IsActive = true;

        // The flags are cleared even when no Manual row was found.
        participant.IsManualAudioUploaded = false;
        participant.ManualAudioFileName = null;

        try
        {
            // The file is removed before the save. If the delete throws, SaveChanges is never
            // reached and the tracked changes above are not written.
            if (File.Exists(manualPath)) File.Delete(manualPath);
            await context.SaveChangesAsync(ct);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Delete manual audio: failed. ParticipantGlobalId={GlobalId}", request.ParticipantGlobalId);
            return new DeleteManualAudioResult { ErrorMessage = "Произошла ошибка при удалении файла." };
        }

        // ActiveAudioId is null when the participant has no OriginalTranscode row.
        return new DeleteManualAudioResult { Success = true, ActiveAudioId = original?.Id };
    }
}
