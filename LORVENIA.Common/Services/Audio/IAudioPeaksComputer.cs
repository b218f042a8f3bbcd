/*
 * Declares audio peak computation: a synchronous call defaulting to 2000 samples, and an async one
 * taking an optional duration.
 */
using LORVENIA.Common.ErrorHandling;
using LORVENIA.Common.ErrorHandling.StationsError;
using System.Buffers.Binary;
using System.Threading;
using System.Threading.Tasks;


namespace LORVENIA.Common.Services.Audio;

public interface IAudioPeaksComputer
{
    AudioPeaksComputeResult Compute(string fullPath, int samples = 2000);
    Task<AudioPeaksComputeResult> ComputeWithDurationAsync(string fullPath, int samples, int? durationSec, CancellationToken ct);
}
