namespace LORVENIA.Dal.Models;

/// <summary>
/// One recording run of a device during an exam. Offsets are milliseconds from the start of the
/// device's recording file.
/// </summary>
public class StreamingRecording
{
    public Guid Id { get; set; }
    public Guid ExamId { get; set; }
    public Exam Exam { get; set; } = null!;

    public Guid DeviceInfoId { get; set; }
    public DeviceInfo DeviceInfo { get; set; } = null!;

    public bool IsActive { get; set; }
    public long? RecordingStartOffset { get; set; }
    public long? RecordingEndOffset { get; set; }
}
