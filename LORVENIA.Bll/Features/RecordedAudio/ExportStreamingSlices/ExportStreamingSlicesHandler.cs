using LORVENIA.Bll.Features.RecordedAudio.ExportStreamingSlices.Models;
using LORVENIA.Bll.Features.RecordedAudio.GetDeviceAudioRange;
using LORVENIA.Common.Services.Paths;
using Microsoft.Extensions.Logging;

namespace LORVENIA.Bll.Features.RecordedAudio.ExportStreamingSlices;

/// <summary>
/// Cuts every item as the audio-range request does and writes it to a file; a failing item goes
/// into Errors and the others are still exported.
/// </summary>
public sealed class ExportStreamingSlicesHandler(IMediator mediator, IPathService pathService, ILogger<ExportStreamingSlicesHandler> logger)
    : IRequestHandler<ExportStreamingSlicesCommand, ExportStreamingSlicesResult>
{
    /// <summary>
    /// Null Items is treated as empty; the folder is still created and returned.
    /// </summary>
    public async Task<ExportStreamingSlicesResult> Handle(ExportStreamingSlicesCommand request, CancellationToken ct)
    {
        var folder = string.IsNullOrWhiteSpace(request.BasePath) ? pathService.GetDownloadFolder() : request.BasePath;
        Directory.CreateDirectory(folder);
        var result = new ExportStreamingSlicesResult { OutputFolderPath = folder };

        foreach (var item in request.Items ?? [])
        {
            try
            {
                // Each item goes through the audio-range request, so its validation and not-found
                // errors land in Errors for that item.
                var range = await mediator.Send(new GetDeviceAudioRangeQuery
                {
                    ExamId = request.ExamId,
                    DeviceInfoId = item.DeviceInfoId,
                    StartOffsetMs = item.StartOffsetMs,
                    EndOffsetMs = item.EndOffsetMs
                }, ct);

                // The participant prefix keeps files of different participants apart when they cut
                // the same device range. The same participant, device and offsets overwrite the
                // earlier file.
                var path = Path.Combine(folder, $"{item.ParticipantId}_{range.FileName}");
                await File.WriteAllBytesAsync(path, range.Content, ct);
                result.Exported.Add(new ExportedSliceInfo { ParticipantId = item.ParticipantId, DeviceInfoId = item.DeviceInfoId, FilePath = path });
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Cancellation is not caught and ends the whole loop. Any other failure is logged
                // and recorded, and the next item is tried.
                logger.LogWarning(ex, "Slice export failed. participant={ParticipantId} device={DeviceInfoId}", item.ParticipantId, item.DeviceInfoId);
                result.Errors.Add(new ExportSliceError { ParticipantId = item.ParticipantId, DeviceInfoId = item.DeviceInfoId, Error = ex.Message });
            }
        }

        return result;
    }
}
