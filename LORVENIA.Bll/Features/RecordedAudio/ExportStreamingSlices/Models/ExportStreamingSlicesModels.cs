/*
 * Data shapes for exporting slices of streamed recordings. The request has an optional base path
 * and a list of items, each naming a participant, a device and a millisecond offset range. The
 * result gives the output folder, the exported files and the per-item errors, each keyed by
 * participant and device.
 */
using System;
using System.Collections.Generic;

namespace LORVENIA.Bll.Features.RecordedAudio.ExportStreamingSlices.Models;

public sealed class ExportStreamingSlicesRequest
{
    public string? BasePath { get; init; }
    public required IReadOnlyList<ExportStreamingSliceItem> Items { get; init; }
}

public sealed class ExportStreamingSliceItem
{
    public required Guid ParticipantId { get; init; }
    public required Guid DeviceInfoId { get; init; }
    /// <summary>
    /// These types do not check that EndOffsetMs is greater than StartOffsetMs.
    /// </summary>
    public required long StartOffsetMs { get; init; }
    public required long EndOffsetMs { get; init; }
}

public sealed class ExportStreamingSlicesResult
{
    public string? OutputFolderPath { get; set; }

    public List<ExportedSliceInfo> Exported { get; set; } = new();
    public List<ExportSliceError> Errors { get; set; } = new();
}

public sealed class ExportedSliceInfo
{
    public required Guid ParticipantId { get; set; }
    public required Guid DeviceInfoId { get; set; }
    public required string FilePath { get; set; }
}

public sealed class ExportSliceError
{
    public required Guid ParticipantId { get; set; }
    public required Guid DeviceInfoId { get; set; }
    public required string Error { get; set; }
}
