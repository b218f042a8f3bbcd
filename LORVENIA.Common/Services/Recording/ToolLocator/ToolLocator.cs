using System.Runtime.InteropServices;
using LORVENIA.Common.ErrorHandling;
using LORVENIA.Common.Exceptions;

namespace LORVENIA.Common.Services.Recording.ToolLocator;

public sealed class ToolLocator : IToolLocator
{
    private static readonly string ExeSuffix = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? ".exe" : "";

    /// <summary>
    /// A bundled bin/ffmpeg beside the application wins over the one on PATH.
    /// </summary>
    public string ResolveFfmpegPath()
    {
        var bundled = Path.Combine(AppContext.BaseDirectory, "bin", "ffmpeg" + ExeSuffix);
        if (File.Exists(bundled)) return bundled;

        return WhichOnPath("ffmpeg")
               ?? throw ErrorExtensions.Throw<NotFoundException>(StationsError.ErrorRegistry.Common.Audio.FfmpegNotFound);
    }

    /// <summary>
    /// Null when no folder of PATH holds the tool.
    /// </summary>
    public string? WhichOnPath(string exe)
    {
        var name = exe.EndsWith(ExeSuffix, StringComparison.OrdinalIgnoreCase) ? exe : exe + ExeSuffix;
        return (Environment.GetEnvironmentVariable("PATH") ?? string.Empty)
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
            .Select(dir => Path.Combine(dir, name))
            .FirstOrDefault(File.Exists);
    }
}
