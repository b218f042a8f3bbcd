using System.Globalization;
using LORVENIA.Common.Dal.Extensions;
using LORVENIA.Common.ErrorHandling;
using LORVENIA.Common.Exceptions;
using LORVENIA.Common.Services.Paths;
using LORVENIA.Common.Services.Recording;
using LORVENIA.Common.Services.Recording.ProcessRunner;
using LORVENIA.Common.Services.Recording.ToolLocator;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using ErrorRegistry = LORVENIA.Common.ErrorHandling.StationsError.ErrorRegistry;

namespace LORVENIA.Bll.Features.RecordedAudio.GetDeviceAudioRange;

/// <summary>
/// Cuts the range out of the device's recording file (the PCM, or the OGG beside it once
/// converted) with ffmpeg and answers it as OGG.
/// </summary>
public sealed class GetDeviceAudioRangeHandler(
    Is9DbContext db,
    IPathService pathService,
    IToolLocator toolLocator,
    IProcessRunner processRunner,
    ILogger<GetDeviceAudioRangeHandler> logger) : IRequestHandler<GetDeviceAudioRangeQuery, GetDeviceAudioRangeResult>
{
    /// <summary>
    /// Throws NotFound for an unknown device or a device with no recording in the exam. Throws
    /// Validation for a bad range. Otherwise returns the cut as OGG bytes.
    /// </summary>
    public async Task<GetDeviceAudioRangeResult> Handle(GetDeviceAudioRangeQuery request, CancellationToken ct)
    {
        var device = await db.DeviceInfos.AsNoTracking().FirstOrDefaultAsync(d => d.Id == request.DeviceInfoId, ct)
                     ?? throw ErrorRegistry.Recording.Device.NotFound.Throw<NotFoundException>();

        // Only the end offsets are read; several recordings of one device in the exam are allowed.
        var recordings = await db.StreamingRecordings.AsNoTracking()
            .Where(r => r.ExamId == request.ExamId && r.DeviceInfoId == device.Id)
            .Select(r => r.RecordingEndOffset)
            .ToListAsync(ct);
        if (recordings.Count == 0)
            throw ErrorRegistry.Recording.Device.NotFoundInExam.Throw<NotFoundException>();

        // The device's length is the end of its longest recording, as the recordings list reports it.
        var totalMs = recordings.Max() ?? long.MaxValue;
        // Max over nullable values is null when every end offset is null. Then total becomes
        // long.MaxValue and no start is rejected as too late.
        if (request.StartOffsetMs >= totalMs)
            throw ErrorRegistry.Recording.Audio.StartBiggerThanFinish.Throw<ValidationException>();
        // End must be strictly after start, so equal offsets are rejected. An end beyond the
        // device's length is not rejected here.
        if (request.EndOffsetMs <= request.StartOffsetMs)
            throw ErrorRegistry.Recording.Audio.EndBiggerThanStart.Throw<ValidationException>();

        // Files are looked up under exam_{examId}_{sanitized DeviceSystemName} in the exam's audio
        // folder.
        var baseName = $"exam_{request.ExamId}_{StringExtensions.Sanitize(device.DeviceSystemName)}";
        var folder = pathService.GetExamAudioFolder(request.ExamId);
        var pcm = Path.Combine(folder, baseName + ".pcm");
        var ogg = Path.Combine(folder, baseName + ".ogg");

        string input;
        // The PCM wins when both exist. Raw PCM has no header, so format, rate and channels go
        // before -i and must match how it was written.
        if (File.Exists(pcm))
            input = $"-f s16le -ar {AudioConstants.SampleRate} -ac {AudioConstants.Channels} -i \"{pcm}\"";
        else if (File.Exists(ogg))
            input = $"-i \"{ogg}\"";
        else
            throw ErrorRegistry.Common.Audio.NotFound.Throw<NotFoundException>();

        var content = await CutAsync(input, request.StartOffsetMs, request.EndOffsetMs, ct);
        return new GetDeviceAudioRangeResult(content, "audio/ogg",
            $"{baseName}_{request.StartOffsetMs}-{request.EndOffsetMs}.ogg");
    }

    /// <summary>
    /// Reads the whole OGG into memory; a non-zero ffmpeg exit becomes a ConflictException.
    /// </summary>
    private async Task<byte[]> CutAsync(string input, long startMs, long endMs, CancellationToken ct)
    {
        // Invariant culture keeps a dot in every locale: 1500 ms gives "1.5" and 250 ms gives
        // "0.25".
        string Seconds(long ms) => (ms / 1000.0).ToString(CultureInfo.InvariantCulture);
        // -ss and -t come after the input, so ffmpeg decodes up to the start instead of seeking
        // the input.
        var (proc, reader) = processRunner.StartTool(toolLocator.ResolveFfmpegPath(),
            $"-hide_banner -nostdin -loglevel error {input} -ss {Seconds(startMs)} -t {Seconds(endMs - startMs)} -c:a libopus -f ogg pipe:1",
            "audio-range");
        using var output = new MemoryStream();
        using (proc)
        {
            // Standard output is drained before waiting for exit. The task returned with the
            // process is awaited before the exit code is read.
            await proc.StandardOutput.BaseStream.CopyToAsync(output, ct);
            await reader;
            await proc.WaitForExitAsync(ct);
            if (proc.ExitCode != 0)
            {
                logger.LogError("ffmpeg cut failed. exit={ExitCode}", proc.ExitCode);
                throw ErrorRegistry.Recording.Audio.CutFfmpegError.Throw<ConflictException>();
            }
        }

        return output.ToArray();
    }
}
