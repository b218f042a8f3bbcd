/*
 * Contract for the current duration in milliseconds of active streaming recordings. It gives
 * either one recording's duration or a snapshot covering all given active recordings of an exam.
 */
using LORVENIA.Dal.Models;

namespace LORVENIA.Bll.Services.Recording;

/// <summary>
/// Высчитывает актуальную длительность активной записи.
/// </summary>
public interface IStreamingRecordingDurationProvider
{
    Task<long?> TryGetDurationMsAsync(
        string? baseFolder,
        Guid examId,
        StreamingRecording recording,
        CancellationToken ct);

    Task<IReadOnlyDictionary<Guid, long>> GetActiveDurationsMsSnapshotAsync(
        Guid examId,
        IReadOnlyList<StreamingRecording> activeRecordings,
        CancellationToken ct);
}
