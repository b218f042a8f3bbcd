namespace LORVENIA.Bll.Features.RecordedAudio.GetDeviceAudioRange;

/// <summary>
/// A range of one device's recording in an exam, in milliseconds from the start of its file.
/// </summary>
public sealed class GetDeviceAudioRangeQuery : IRequest<GetDeviceAudioRangeResult>
{
    public Guid ExamId { get; init; }
    public Guid DeviceInfoId { get; init; }
    public long StartOffsetMs { get; init; }
    public long EndOffsetMs { get; init; }
}

public sealed record GetDeviceAudioRangeResult(byte[] Content, string ContentType, string FileName);
