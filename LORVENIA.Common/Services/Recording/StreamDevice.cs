/*
 * Plain settable record tying an exam id to a device's names, its PCM file path and an optional
 * offset.
 */
namespace LORVENIA.Common.Services.Recording;

public class StreamDevice
{
    public Guid ExamId { get; set; }
    public string SystemName { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string PcmPath { get; set; } = string.Empty;
    public long? PcmOffset { get; set; }
}
