namespace LORVENIA.Dal.Models;

/// <summary>
/// The part of a recording that holds one participant's answer; EndOffsetMs is null while open.
/// </summary>
public class ParticipantStreamingSlice
{
    public Guid Id { get; set; }
    public Guid ExamId { get; set; }

    public Guid ParticipantId { get; set; }
    public Participant Participant { get; set; } = null!;

    public Guid StreamingRecordingId { get; set; }
    public StreamingRecording StreamingRecording { get; set; } = null!;

    public long StartOffsetMs { get; set; }
    public long? EndOffsetMs { get; set; }
    public bool IsRecovered { get; set; }
}
