/*
 * Declares ffmpeg path resolution and a PATH lookup for named executables.
 */
namespace LORVENIA.Common.Services.Recording.ToolLocator;
public interface IToolLocator
{
    string ResolveFfmpegPath();
    string WhichOnPath(string exe);
}
