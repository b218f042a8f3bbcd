namespace LORVENIA.Bll.Features.RecordedAudio.GetParticipantListRecordings;

/// <summary>
/// Asks for the recording slices of the given participants of one exam and the devices they
/// were recorded on.
/// </summary>
public sealed record GetParticipantListRecordingsQuery(Guid ExamId, IReadOnlyList<Guid> ParticipantIds)
    : IRequest<ParticipantListRecordingsResult>;

public sealed class ParticipantListRecordingsResult
{
    public List<DeviceRecordingDto> Devices { get; set; } = [];
    public List<ParticipantRecordingsDto> Participants { get; set; } = [];
}

public sealed class DeviceRecordingDto
{
    public Guid DeviceInfoId { get; set; }
    public string DeviceSystemName { get; set; } = string.Empty;
    public string? DeviceDisplayName { get; set; }
    public long TotalDurationMs { get; set; }
    public int StreamingRecordingsCount { get; set; }
}

public sealed class ParticipantRecordingsDto
{
    public Guid ParticipantId { get; set; }
    public string? Class { get; set; }
    public string Fio { get; set; } = string.Empty;
    public List<ParticipantSliceDto> Slices { get; set; } = [];
}

/// <summary>
/// Offsets are milliseconds from the start of the device's recording file; EndOffsetMs is null
/// while the slice is open.
/// </summary>
public sealed class ParticipantSliceDto
{
    public Guid ParticipantStreamingSliceId { get; set; }
    public Guid StreamingRecordingId { get; set; }
    public Guid DeviceInfoId { get; set; }
    public long StartOffsetMs { get; set; }
    public long? EndOffsetMs { get; set; }
    public bool IsRecovered { get; set; }
}
