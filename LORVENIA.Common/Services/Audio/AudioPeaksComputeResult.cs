namespace LORVENIA.Common.Services.Audio;

/// <summary>
/// Peaks as little-endian UInt16 values (two bytes per sample), the duration in seconds and the
/// size of the file they were computed from.
/// </summary>
public sealed record AudioPeaksComputeResult(byte[] PeaksBlob, int PeaksSamples, double DurationSec, long FileSizeBytes);
