/*
 * Groups per-device recording state: each DeviceEntry bundles a device with its two output paths,
 * a process, a file stream, a cancellation source and two tasks, and a Session ties a list of
 * these entries to an exam id and a stopwatch.
 */
using System.Diagnostics;

namespace LORVENIA.Common.Services.Recording;

public sealed class DeviceEntry(CaptureDevice device, string pcmPath, string oggPath, Process proc, Task logTask, FileStream pcmStream, CancellationTokenSource cts, Task copyTask)
{
    public CaptureDevice Device { get; } = device;
    public string PcmPath { get; } = pcmPath;
    public string OggPath { get; } = oggPath;
    public Process Proc { get; } = proc;
    public Task LogTask { get; } = logTask;
    public FileStream PcmStream { get; } = pcmStream;
    public CancellationTokenSource Cts { get; } = cts;
    public Task CopyTask { get; } = copyTask;
}

public class Session(Guid examId, List<DeviceEntry> entries)
{
    public Guid ExamId { get; } = examId;
    public List<DeviceEntry> Entries { get; } = entries;
    /// <summary>
    /// A new Stopwatch is not running, so callers must start it themselves.
    /// </summary>
    public Stopwatch Timer { get; } = new Stopwatch();
}
