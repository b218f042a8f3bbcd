using System.Collections.Concurrent;
using LORVENIA.Common.Dal.Extensions;
using LORVENIA.Common.ErrorHandling;
using LORVENIA.Common.Exceptions;
using LORVENIA.Common.Services.Recording;
using LORVENIA.Common.Services.Recording.AudioCapturePipeline;
using LORVENIA.Common.Services.Recording.CaptureDeviceEnumerator;
using Microsoft.Extensions.Logging;

namespace LORVENIA.Bll.Services.RecordingStream;

/// <summary>
/// Records every capture device of the station into exam_{examId}_{device}.pcm files. One
/// instance serves the whole application and keeps one session per exam.
/// </summary>
public sealed class StreamRecordingService(
    ICaptureDeviceEnumerator deviceEnumerator,
    IAudioCapturePipelineStarter pipelineStarter,
    ILogger<StreamRecordingService> logger)
{
    /// <summary>
    /// Keyed by exam id, so there is at most one tech preparation session per exam.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, Session> _techPrepSessions = new();

    /// <summary>
    /// Starts a tech preparation recording of all devices into folder; inputFormat null picks the
    /// OS default.
    /// </summary>
    public void StartTechPrep(Guid examId, string folder, string? inputFormat)
    {
        // ContainsKey followed by the insert is not atomic by itself. The lock keeps two starts
        // for one exam from both passing the check. Device start-up also runs under it, so a slow
        // start holds other starts.
        lock (_techPrepSessions)
        {
            if (_techPrepSessions.ContainsKey(examId))
                throw StationsError.ErrorRegistry.Common.Audio.AlreadyExists.Throw<ConflictException>();

            var devices = deviceEnumerator.Enumerate(inputFormat);
            if (devices.Count == 0)
                throw StationsError.ErrorRegistry.Common.Device.DevicesNotFound.Throw<NotFoundException>();

            Directory.CreateDirectory(folder);
            var session = new Session(examId, [.. devices.Select(d => StartDevice(examId, folder, d, inputFormat))]);
            // The timer starts before the session becomes visible to stop.
            session.Timer.Start();
            _techPrepSessions[examId] = session;
            logger.LogInformation("Tech preparation started. examId={ExamId} devices={Count}", examId, devices.Count);
        }
    }

    /// <summary>
    /// Stops the exam's tech preparation recording and deletes its files from folder.
    /// </summary>
    public async Task StopTechPrepAndPurgeAsync(Guid examId, string folder)
    {
        // TryRemove hands the session to one caller only. Stopping an unknown or already stopped
        // exam does nothing.
        if (!_techPrepSessions.TryRemove(examId, out var session))
            return;

        session.Timer.Stop();
        // Every process is killed before any copy is awaited, so each copy can reach the end of
        // its output. InvalidOperationException is thrown for a process that has already gone, and
        // is ignored.
        foreach (var entry in session.Entries)
        {
            try { entry.Proc.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
        }

        foreach (var entry in session.Entries)
        {
            // Errors from the copy or log task are only logged, so the remaining entries are still
            // cleaned up.
            try { await Task.WhenAll(entry.CopyTask, entry.LogTask); }
            catch (Exception ex) { logger.LogWarning(ex, "Capture copy ended with an error. device={Device}", entry.Device.Id); }

            // The stream is closed before the delete. File.Delete does not throw for a missing
            // file, so an absent OGG is fine.
            await entry.PcmStream.DisposeAsync();
            entry.Cts.Dispose();
            entry.Proc.Dispose();
            // The name is joined to the folder given to stop, not the one used at start.
            File.Delete(Path.Combine(folder, Path.GetFileName(entry.PcmPath)));
            File.Delete(Path.Combine(folder, Path.GetFileName(entry.OggPath)));
        }
        logger.LogInformation("Tech preparation stopped and purged. examId={ExamId}", examId);
    }

    /// <summary>
    /// Files are named by the sanitized device Id. FileMode.Create overwrites an earlier file for
    /// the same exam and device.
    /// </summary>
    private DeviceEntry StartDevice(Guid examId, string folder, CaptureDevice device, string? inputFormat)
    {
        var baseName = $"exam_{examId}_{StringExtensions.Sanitize(device.Id)}";
        var pcmPath = Path.Combine(folder, baseName + ".pcm");
        var (proc, logTask) = pipelineStarter.Start(inputFormat, device, AudioConstants.SampleRate, AudioConstants.Channels, $"techprep/{examId}");
        // Sharing ReadWrite and Delete lets readers open the growing file and lets it be deleted
        // while still open.
        var pcm = new FileStream(pcmPath, FileMode.Create, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
        var cts = new CancellationTokenSource();
        // The copy task ends when the process's output ends; stop awaits it.
        var copy = proc.StandardOutput.BaseStream.CopyToAsync(pcm, cts.Token);
        return new DeviceEntry(device, pcmPath, Path.Combine(folder, baseName + ".ogg"), proc, logTask, pcm, cts, copy);
    }
}
