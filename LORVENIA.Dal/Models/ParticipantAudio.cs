/*
 * Audio file stored for a participant, with its kind, relative path, optional size and duration,
 * optional peaks data with sample count and update time, and an active flag.
 */
using LORVENIA.Common.Dal.Entities;
using LORVENIA.Dal.Enums;

namespace LORVENIA.Dal.Models;

public class ParticipantAudio
{
    public Guid Id { get; set; }
    public Guid ParticipantId { get; set; }

    public Participant Participant { get; set; } = null!;

    public ParticipantAudioKind Kind { get; set; }
    public string? FileName { get; set; }
    /// <summary>
    /// null! only silences the compiler, so a path must be assigned before saving.
    /// </summary>
    public string RelativePath { get; set; } = null!;
    public long? FileSizeBytes { get; set; }
    public byte[]? PeaksBlob { get; set; }
    public int? PeaksSamples { get; set; }
    public double? DurationSec { get; set; }
    public DateTime? PeaksUpdatedAtUtc { get; set; }
    public bool IsActive { get; set; }
    public DateTime CreatedAtUtc { get; set; }
}
