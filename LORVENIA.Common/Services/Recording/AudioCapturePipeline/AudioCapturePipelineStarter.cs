/*
 * Starts an external process that captures audio and writes raw 16-bit little-endian PCM at the
 * requested rate and channel count, with the tool chosen by the host OS. On Windows only "dshow"
 * is accepted, and ffmpeg is tried with up to three input backends. On Linux only "pulse" is
 * accepted, using parec when it is on PATH and ffmpeg otherwise. Every attempt except the last is
 * probed by ExitedEarly and disposed on failure before the next one starts. Any other OS, or a
 * format not matching the OS, raises a ConflictException.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using LORVENIA.Common.ErrorHandling;
using LORVENIA.Common.Exceptions;
using LORVENIA.Common.Services.Recording.ProcessRunner;
using LORVENIA.Common.Services.Recording.ToolLocator;
using Microsoft.Extensions.Logging;

namespace LORVENIA.Common.Services.Recording.AudioCapturePipeline;

public sealed class AudioCapturePipelineStarter : IAudioCapturePipelineStarter
{
    private readonly IToolLocator _toolLocator;
    private readonly IProcessRunner _processRunner;
    private readonly ILogger<AudioCapturePipelineStarter> _logger;

    public AudioCapturePipelineStarter(
        IToolLocator toolLocator,
        IProcessRunner processRunner,
        ILogger<AudioCapturePipelineStarter> logger)
    {
        _toolLocator = toolLocator;
        _processRunner = processRunner;
        _logger = logger;
    }

    public (Process process, Task reader) Start(
        string inputFormat,
        CaptureDevice device,
        int sampleRate,
        int channels,
        string tag)
    {
        // A blank format becomes the OS default, and any other value is trimmed and lowercased, so
        // " DShow " still passes the Windows check.
        var fmt = NormalizeInputFormat(inputFormat);

        _logger.LogInformation(
            "Starting capture pipeline. format={Format} deviceId={DeviceId} sr={SampleRate} ch={Channels}",
            fmt, device.Id, sampleRate, channels);

        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            if (fmt != "dshow")
                throw ErrorExtensions.Throw<ConflictException>(
                    StationsError.ErrorRegistry.Common.Audio.FormatNonSupported, fmt, "Windows");

            return StartWindows(device, sampleRate, channels, tag);
        }

        if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            if (fmt != "pulse")
                throw ErrorExtensions.Throw<ConflictException>(
                    StationsError.ErrorRegistry.Common.Audio.FormatNonSupported, fmt, "Linux");

            return StartPulse(device, sampleRate, channels, tag);
        }

        throw ErrorExtensions.Throw<ConflictException>(
            StationsError.ErrorRegistry.Common.Audio.OsNonSupported);
    }

    private (Process process, Task reader) StartWindows(CaptureDevice dev, int sr, int ch, string tag)
    {
        // This flags any character above 127, such as an accented letter in a device name.
        static bool HasNonAscii(string s) => s.Any(static f => f > 127);
        // The value is wrapped in double quotes with inner quotes backslash-escaped, so Mic "USB"
        // becomes "Mic \"USB\"".
        static string Q(string s) => "\"" + s.Replace("\"", "\\\"") + "\"";

        var ffmpeg = _toolLocator.ResolveFfmpegPath();
        // Output goes to stdout (pipe:1) as bare s16le samples with no container, which is what
        // the runner's reader receives.
        var post = "-af aformat=sample_fmts=s16:channel_layouts=mono,aresample=async=1 " +
                   $"-ac {ch} -ar {sr} -f s16le pipe:1";

        (Process process, Task reader) StartAttempt(string inputArg, string attemptKind)
        {
            var args = $"-hide_banner -nostdin -loglevel info {inputArg} {post}";
            // For tag "rec1" this gives "rec1/win/mediafoundation", so each attempt is
            // distinguishable in logs.
            var attemptTag = $"{tag}/win/{attemptKind}";

            _logger.LogInformation(
                "Starting Windows capture attempt={Attempt}. {Exe} {Args}",
                attemptKind, ffmpeg, args);

            return _processRunner.StartTool(ffmpeg, args, attemptTag);
        }

        // The alternate DirectShow name is tried first only when the id contains non-ASCII
        // characters and an alternate name exists.
        if (HasNonAscii(dev.Id) && !string.IsNullOrEmpty(dev.DshowAltName))
        {
            var p2 = StartAttempt("-f dshow -rtbufsize 256M -i audio=" + Q(dev.DshowAltName!), "dshow-alt");
            if (!ExitedEarly(p2.process, "dshow-alt", dev.Id)) return p2;
            TryDispose(p2.process);
        }

        var p1 = StartAttempt("-f mediafoundation -i audio=" + Q(dev.Id), "mediafoundation");
        if (!ExitedEarly(p1.process, "mediafoundation", dev.Id)) return p1;
        TryDispose(p1.process);

        // This is the last resort and is not probed, so if it fails at once, the caller sees that
        // through the returned process.
        var p3 = StartAttempt("-f dshow -rtbufsize 256M -i audio=" + Q(dev.Id), "dshow");
        return p3;
    }

    private (Process process, Task reader) StartPulse(CaptureDevice dev, int sr, int ch, string tag)
    {
        static string Q(string s) => "\"" + s.Replace("\"", "\\\"") + "\"";

        // Prefer parec (gives S16LE directly)
        var parec = _toolLocator.WhichOnPath("parec");
        // If parec is not found on PATH, capture goes straight to the ffmpeg fallback.
        if (parec is not null)
        {
            // With sr=16000 and ch=1, parec is asked for exactly the s16le stream that ffmpeg
            // would otherwise produce, so no conversion step is needed.
            var args = $"--device={Q(dev.Id)} --format=s16le --rate={sr} --channels={ch}";
            var t = tag + "/pulse/parec";

            _logger.LogInformation("Starting Pulse capture via parec. {Exe} {Args}", parec, args);

            var p = _processRunner.StartTool(parec, args, t);
            if (!ExitedEarly(p.process, "parec", dev.Id)) return p;
            TryDispose(p.process);
        }

        // Fallback: ffmpeg pulse
        var ffmpeg = _toolLocator.ResolveFfmpegPath();
        var ffArgs =
            "-hide_banner -nostdin -loglevel info " +
            $"-f pulse -thread_queue_size 2048 -i {Q(dev.Id)} " +
            "-af aformat=sample_fmts=s16:channel_layouts=mono,aresample=async=1 " +
            $"-ac {ch} -ar {sr} -f s16le pipe:1";

        var ffTag = tag + "/pulse/ffmpeg";

        _logger.LogInformation("Starting Pulse capture via ffmpeg. {Exe} {Args}", ffmpeg, ffArgs);

        return _processRunner.StartTool(ffmpeg, ffArgs, ffTag);
    }

    private bool ExitedEarly(Process proc, string attempt, string deviceId)
    {
        // This blocks the calling thread, so each failed probe adds 700 ms. The Windows path can
        // wait 1.4 s before its last attempt.
        Thread.Sleep(700);
        if (!proc.HasExited)
            return false;

        _logger.LogWarning(
            "Capture process exited early. attempt={Attempt} deviceId={DeviceId} exit={ExitCode}",
            attempt, deviceId, proc.ExitCode);

        return true;
    }

    private static void TryDispose(Process p)
    {
        // Disposal errors are swallowed. The process has already exited, so this only releases its
        // handle.
        try { p.Dispose(); } catch { }
    }

    private static string NormalizeInputFormat(string fmt)
    {
        if (!string.IsNullOrWhiteSpace(fmt)) return fmt.Trim().ToLowerInvariant();
        // Reached only for a blank format; a non-blank one returned above.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) return "dshow";
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux)) return "pulse";
        throw ErrorExtensions.Throw<ConflictException>(StationsError.ErrorRegistry.Common.Audio.AutoFormatNonSupported);
    }
}
