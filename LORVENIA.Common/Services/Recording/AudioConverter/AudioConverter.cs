/*
 * Converts the raw PCM recordings of one exam in a folder into Opus-encoded OGG files by running
 * ffmpeg. Once a file's OGG exists and is non-empty, it deletes that PCM. The public method picks
 * top-level *.pcm files whose names start with either form of the exam id, then converts them one
 * at a time through the private method. A failure on one file is logged and the loop moves on,
 * while cancellation during a conversion ends the whole run as a conflict error. The private
 * method resolves ffmpeg through the tool locator, reads stderr before waiting for exit, and kills
 * the process tree if cancelled.
 */
using System.Diagnostics;
using System.Globalization;
using LORVENIA.Common.ErrorHandling;
using LORVENIA.Common.ErrorHandling.StationsError;
using LORVENIA.Common.Exceptions;
using LORVENIA.Common.Services.Recording.ToolLocator;
using Microsoft.Extensions.Logging;

namespace LORVENIA.Common.Services.Recording.AudioConverter
{
    /// <summary>
    /// Holds no state between calls apart from the injected locator and logger, so each conversion
    /// run stands on its own.
    /// </summary>
    public class AudioConverter(IToolLocator toolLocator, ILogger<AudioConverter> logger) : IAudioConverter
    {
        /// <summary>
        /// Поиск PCM-файлов в указанной папке, конвертация в OGG, удаление PCM после успешной конвертации.
        /// </summary>
        /// <param name="examId"> ID экзамена (используется для отбора файлов и в логах). </param>
        /// <param name="baseFolder"> папка, где лежат PCM и куда будут сгенерированы OGG. </param>
        /// <param name="ct"> токен отмены. </param>
        /// <returns> количество успешно сконвертированных файлов. </returns>
        public async Task<int> ConvertExamPcmToOggIfAnyAsync(Guid examId, string baseFolder, CancellationToken ct = default)
        {
            // A blank or missing folder returns 0 instead of throwing, so callers get the same
            // result as when there is nothing to convert.
            if (string.IsNullOrWhiteSpace(baseFolder) || !Directory.Exists(baseFolder))
            {
                logger.LogWarning("Audio conversion skipped: base folder is missing. examId={ExamId}, folder={Folder}", examId, baseFolder);
                return 0;
            }

            using var scope = logger.BeginScope(new Dictionary<string, object>
            {
                ["ExamId"] = examId
            });

            logger.LogInformation("Starting PCM→OGG conversion in folder {Folder}", baseFolder);

            var exam = examId.ToString();
            // The "N" format gives the 32 hex digits without hyphens, so files named with either
            // Guid form are matched.
            var examN = examId.ToString("N");

            // PCM файлы выглядят так:
            // exam_<id>_<deviceName>.pcm, поэтому матчим по префиксу exam_<id>_
            var prefix1 = $"exam_{exam}_";
            var prefix2 = $"exam_{examN}_";

            // The list is materialised before the loop, so deleting PCM files during conversion
            // does not disturb the enumeration; prefix matching ignores case.
            var pcmFiles = Directory
                .EnumerateFiles(baseFolder, "*.pcm", SearchOption.TopDirectoryOnly)
                .Where(f =>
                {
                    var name = Path.GetFileName(f);
                    return name.StartsWith(prefix1, StringComparison.OrdinalIgnoreCase)
                    ||
                    name.StartsWith(prefix2, StringComparison.OrdinalIgnoreCase);
                })
                .ToList();

            if (pcmFiles.Count == 0)
            {
                logger.LogInformation("No PCM files found for conversion.");
                return 0;
            }

            logger.LogInformation("Found {Count} PCM files for conversion.", pcmFiles.Count);

            var converted = 0;

            foreach (var pcm in pcmFiles)
            {
                // This check sits outside the try, so a cancellation noticed between files
                // propagates as a plain OperationCanceledException rather than the conflict error
                // thrown below.
                ct.ThrowIfCancellationRequested();

                var fileName = Path.GetFileNameWithoutExtension(pcm);
                // The OGG goes beside the source with the same base name, e.g. exam_<id>_mic.pcm
                // becomes exam_<id>_mic.ogg; an existing OGG is overwritten because ffmpeg gets
                // -y.
                var ogg = Path.Combine(baseFolder, fileName + ".ogg");

                using var fileScope = logger.BeginScope(new Dictionary<string, object>
                {
                    ["DeviceKey"] = fileName
                });

                try
                {
                    logger.LogInformation("Converting PCM→OGG: {PcmFile}", pcm);

                    await ConvertPcmToOggAsync(pcm, ogg, sampleRate: AudioConstants.SampleRate, channels: AudioConstants.Channels, ct);

                    // Success is judged by the output file as well: an absent or zero-length OGG
                    // keeps the PCM and is not counted.
                    if (File.Exists(ogg) && new FileInfo(ogg).Length > 0)
                    {
                        converted++;
                        logger.LogInformation("Converted successfully: {OggFile}", ogg);

                        // A failed delete is only logged; the file still counts as converted and
                        // will show up in the remaining count below.
                        try
                        {
                            File.Delete(pcm);
                            logger.LogInformation("Deleted source PCM file: {PcmFile}", pcm);
                        }
                        catch (Exception ex)
                        {
                            logger.LogError(ex, "Failed to delete PCM file: {PcmFile}", pcm);
                        }
                    }
                    else
                    {
                        logger.LogWarning("OGG file was not created or empty after conversion: {OggFile}", ogg);
                    }
                }
                catch (OperationCanceledException oce)
                {
                    logger.LogWarning(oce, "PCM→OGG conversion cancelled.");

                    // Files converted before the cancellation stay converted and their PCMs stay
                    // deleted; the running count is not returned.
                    throw ErrorExtensions.Throw<ConflictException>(ErrorRegistry.Common.Audio.ConvertStopped);
                }
                catch (Exception ex)
                {
                    // Any other failure, including a non-zero ffmpeg exit, leaves the PCM in place
                    // for a later run.
                    logger.LogError(ex, "PCM→OGG conversion failed for file: {PcmFile}", pcm);
                }
            }

            // проверка что остались файлы
            var remaining = Directory
                .EnumerateFiles(baseFolder, "*.pcm", SearchOption.TopDirectoryOnly)
                .ToList();

            // This counts every PCM in the folder, including files of other exams, not only the
            // ones selected above.
            if (remaining.Count > 0)
            {
                logger.LogWarning("After conversion {Count} PCM files are still present.", remaining.Count);
            }

            logger.LogInformation("PCM→OGG conversion finished. Converted={Converted}, RemainingPcm={Remaining}",
                converted, remaining.Count);

            return converted;
        }

        /// <summary>
        /// Конвертация одного PCM-файла в OGG с помощью ffmpeg.
        /// </summary>
        /// <param name="pcmPath"> полный путь к PCM-файлу. </param>
        /// <param name="oggPath"> полный путь к OGG-файлу. </param>
        /// <param name="sampleRate"> PCM sample rate (Hz). </param>
        /// <param name="channels"> PCM channels (сколько каналов в PCM).</param>
        /// <param name="ct"> токен отмены. </param>
        private async Task ConvertPcmToOggAsync(string pcmPath, string oggPath, int sampleRate, int channels, CancellationToken ct)
        {
            var ffmpeg = toolLocator.ResolveFfmpegPath();

            // The input is headerless signed 16-bit little-endian audio, so the rate and channel
            // count must match how it was recorded; invariant culture keeps the numbers as plain
            // digits. Output is Opus at 64 kbit/s VBR with the voip application profile.
            var args = new[]
            {
                "-hide_banner", "-nostdin", "-loglevel", "error",
                "-f", "s16le", "-ar", sampleRate.ToString(CultureInfo.InvariantCulture),
                "-ac", channels.ToString(CultureInfo.InvariantCulture), "-i", pcmPath,
                "-c:a", "libopus", "-b:a", "64k", "-vbr", "on", "-application", "voip", "-y", oggPath
            };

            logger.LogDebug("Running ffmpeg pcm→ogg: {Exe} {Args}", ffmpeg, string.Join(" ", args));

            var psi = new ProcessStartInfo
            {
                FileName = ffmpeg,
                UseShellExecute = false,
                RedirectStandardError = true,
                CreateNoWindow = true
            };

            // ArgumentList passes each element as one argument, so paths containing spaces need no
            // manual quoting.
            foreach (var arg in args)
                psi.ArgumentList.Add(arg);

            using var proc = Process.Start(psi);
            if (proc == null)
            {
                logger.LogWarning("Failed to start ffmpeg process.");
                throw ErrorExtensions.Throw<ConflictException>(ErrorRegistry.Common.Audio.StartConvertError);
            }

            string err;
            try
            {
                // Only stderr is redirected, and it is drained before waiting, so ffmpeg cannot
                // stall on a full pipe while this waits for it to exit.
                err = await proc.StandardError.ReadToEndAsync(ct);
                await proc.WaitForExitAsync(ct);
            }
            catch (OperationCanceledException)
            {
                // A cancelled conversion stops ffmpeg too, so it does not go on writing the OGG.
                proc.Kill(entireProcessTree: true);
                throw;
            }

            // The stderr text is kept for this log; the thrown conflict error is caught by the
            // caller's generic catch, which keeps the PCM.
            if (proc.ExitCode != 0)
            {
                logger.LogError("ffmpeg pcm→ogg failed. exit={ExitCode}, stderr={Stderr}",
                    proc.ExitCode, err);
                throw ErrorExtensions.Throw<ConflictException>(ErrorRegistry.Common.System.UnexpectedError, "Во время конвертации произошла ошибка.");
            }
        }
    }
}
