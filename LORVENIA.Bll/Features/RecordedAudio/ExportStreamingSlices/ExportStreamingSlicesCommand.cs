using LORVENIA.Bll.Features.RecordedAudio.ExportStreamingSlices.Models;

namespace LORVENIA.Bll.Features.RecordedAudio.ExportStreamingSlices;

/// <summary>
/// Exports each item's range of a device recording into BasePath, or the download folder when null.
/// </summary>
public sealed record ExportStreamingSlicesCommand(Guid ExamId, string? BasePath, IReadOnlyList<ExportStreamingSliceItem> Items)
    : IRequest<ExportStreamingSlicesResult>;
