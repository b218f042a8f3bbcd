/*
 * Contract for building audio peak data for a package folder with a summary, for a single
 * participant audio by id, or directly from one file path at a requested sample count.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace LORVENIA.Bll.Services.Audio;

public interface IParticipantAudioPeaksService
{
    
    Task<PeaksBuildSummary> BuildPeaksForPackageFolderAsync(
        Guid expertisePackageId,
        Guid examId,
        string packageFolder,
        CancellationToken ct);

    Task BuildPeaksForParticipantAudioAsync(Guid participantAudioId, string packageFolder, CancellationToken ct);

    ParticipantAudioPeaksService.PeaksComputeResult ComputePeaksForFile(string fullPath, int samples);
}
