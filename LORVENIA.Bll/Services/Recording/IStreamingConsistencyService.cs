using LORVENIA.Common.Services.Recording;

namespace LORVENIA.Bll.Services.Recording;

/// <summary>
/// Starts and finalizes per-participant streaming recordings for an exam, and records capture
/// device diagnostics.
/// </summary>
public interface IStreamingConsistencyService
{
    /// <summary>
    /// Старт per-participant стриминга для экзамена.
    /// </summary>
    Task StartStreamingForExamAsync(Guid examId, CancellationToken ct);

    /// <summary>
    /// Финализирует активные streaming-записи указанного экзамена (опционально — только по указанному устройству).
    /// </summary>
    Task FinalizeActiveStreamingRecordingsAsync(Guid examId, CancellationToken ct, string? deviceId = null);

    /// <summary>
    /// Сохраняет диагностику устройства захвата, с которого велась запись.
    /// </summary>
    Task SaveDbDeviceInfoAsync(Guid examId, DateTime now, StreamDevice dev, string sys, CancellationToken ct);
}
