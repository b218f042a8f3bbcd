using System.Buffers.Binary;
using LORVENIA.Common.ErrorHandling;
using LORVENIA.Common.ErrorHandling.StationsError;
using LORVENIA.Common.Exceptions;
using LORVENIA.Common.Services.Recording.ProcessRunner;
using LORVENIA.Common.Services.Recording.ToolLocator;

namespace LORVENIA.Common.Services.Audio;

/// <summary>
/// Decodes the file with ffmpeg to mono s16le and keeps the loudest sample of each bucket, scaled
/// to 0..65535 and stored as a little-endian UInt16.
/// </summary>
public sealed class AudioPeaksComputer(IToolLocator toolLocator, IProcessRunner processRunner) : IAudioPeaksComputer
{
    /// <summary>
    /// Peaks need no more than 8 kHz mono: one second decodes to 8000 samples, or 16000 bytes.
    /// </summary>
    private const int DecodeSampleRate = 8000;

    /// <summary>
    /// Blocks the calling thread until ffmpeg finishes and the peaks are built.
    /// </summary>
    public AudioPeaksComputeResult Compute(string fullPath, int samples = 2000)
        => ComputeWithDurationAsync(fullPath, samples, null, CancellationToken.None).GetAwaiter().GetResult();

    public async Task<AudioPeaksComputeResult> ComputeWithDurationAsync(string fullPath, int samples, int? durationSec, CancellationToken ct)
    {
        var (proc, reader) = processRunner.StartTool(toolLocator.ResolveFfmpegPath(),
            $"-hide_banner -nostdin -loglevel error -i \"{fullPath}\" -vn -ac 1 -ar {DecodeSampleRate} -f s16le pipe:1", "peaks");
        using var pcm = new MemoryStream();
        using (proc)
        {
            await proc.StandardOutput.BaseStream.CopyToAsync(pcm, ct);
            await reader;
            await proc.WaitForExitAsync(ct);
            if (proc.ExitCode != 0)
                throw ErrorRegistry.Common.Audio.PeaksDecodeError.Throw<ConflictException>();
        }

        // Two bytes per sample; an odd trailing byte is ignored.
        var total = (int)(pcm.Length / 2);
        if (total == 0 || samples <= 0)
            throw ErrorRegistry.Common.Audio.PeaksNoSamples.Throw<ConflictException>();

        // A given durationSec wins over the decoded length. Without it, 240000 samples give 30
        // seconds.
        var duration = durationSec ?? (double)total / DecodeSampleRate;
        if (duration <= 0)
            throw ErrorRegistry.Common.Audio.PeaksDurationInvalid.Throw<ConflictException>();

        // GetBuffer avoids a copy, but the buffer can be longer than the data, hence the slice to
        // total * 2.
        var data = pcm.GetBuffer().AsSpan(0, total * 2);
        var blob = new byte[samples * 2];
        for (var i = 0; i < samples; i++)
        {
            // With 8000 samples and 2000 buckets, each bucket covers 4 samples. When buckets
            // outnumber samples, `to` is raised to from + 1, and the s < total check keeps reads
            // in range.
            var from = (int)((long)i * total / samples);
            var to = Math.Max(from + 1, (int)((long)(i + 1) * total / samples));
            var peak = 0;
            for (var s = from; s < to && s < total; s++)
                peak = Math.Max(peak, Math.Abs((int)BinaryPrimitives.ReadInt16LittleEndian(data.Slice(s * 2, 2))));
            // Doubling maps 0..32768 onto 0..65536, and the clamp turns the top value into 65535.
            BinaryPrimitives.WriteUInt16LittleEndian(blob.AsSpan(i * 2, 2), (ushort)Math.Min(ushort.MaxValue, peak * 2));
        }

        // FileSizeBytes is the size of the input file, not of the decoded PCM.
        return new AudioPeaksComputeResult(blob, samples, duration, new FileInfo(fullPath).Length);
    }
}
