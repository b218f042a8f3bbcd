/*
 * Starts capturing one device at given rate and channel count, returning the process and a reader
 * task.
 */
using System.Threading.Tasks;

namespace LORVENIA.Common.Services.Recording.AudioCapturePipeline;
public interface IAudioCapturePipelineStarter
{
    (System.Diagnostics.Process process, Task reader) Start(
        string inputFormat,
        CaptureDevice device,
        int sampleRate,
        int channels,
        string tag);
}
