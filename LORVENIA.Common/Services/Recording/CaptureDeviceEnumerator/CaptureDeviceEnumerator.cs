/*
 * Lists audio capture devices for an ffmpeg input format, either PulseAudio ("pulse") through
 * pactl or DirectShow ("dshow") through ffmpeg's device listing. A blank format is resolved from
 * the operating system. On the pulse path, ids come from pactl's short source list and
 * descriptions from its JSON output, with its text output as a fallback. Null-output and monitor
 * sources are dropped (monitors are used only when nothing else is left), ".2" duplicates are
 * collapsed, and the result is sorted by display name. On the dshow path, quoted names marked
 * (audio) are parsed, their alternative names are attached, and duplicates by display name are
 * removed.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using LORVENIA.Common.ErrorHandling;
using LORVENIA.Common.ErrorHandling.StationsError;
using LORVENIA.Common.Exceptions;
using LORVENIA.Common.Services.Recording.ProcessRunner;
using LORVENIA.Common.Services.Recording.ToolLocator;
using Microsoft.Extensions.Logging;

namespace LORVENIA.Common.Services.Recording.CaptureDeviceEnumerator
{
    public partial class CaptureDeviceEnumerator
        (
            IToolLocator toolLocator, 
            IProcessRunner processRunner,
            ILogger<CaptureDeviceEnumerator> logger
        ) : ICaptureDeviceEnumerator
    {
        /// <summary>
        /// The format is trimmed and lowercased first, so " DShow " works; any other value, e.g.
        /// "alsa", throws a ValidationException.
        /// </summary>
        public List<CaptureDevice> Enumerate(string inputFormat)
        {
            var fmt = NormalizeInputFormat(inputFormat);
            logger.LogInformation("Enumerate capture devices. inputFormat={Input} resolved={Resolved}", inputFormat, fmt);

            return fmt switch
            {
                "pulse" => EnumeratePulse(),
                "dshow" => EnumerateDshow(),
                _ => throw ErrorExtensions.Throw<ValidationException>(ErrorRegistry.Common.System.ValidationError, $"Входной формат '{fmt}' не поддерживается")
            };
        }

        #region NORMALIZE

        /// <summary>
        /// Auto-detection applies only to blank input; blank input on an OS other than Windows or
        /// Linux throws a conflict error.
        /// </summary>
        private static string NormalizeInputFormat(string fmt)
        {
            if (!string.IsNullOrWhiteSpace(fmt)) return fmt.Trim().ToLowerInvariant();

            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) return "dshow";    // на винде автодетект = DirectShow
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux)) return "pulse";      // на линуксе автодетект = Pulse

            throw ErrorExtensions.Throw<ConflictException>(ErrorRegistry.Common.Audio.AutoFormatNonSupported);
        }

        #endregion



        #region PULSE

        /// <summary>
        /// Перечисление источников PulseAudio через утилиту pactl.
        /// </summary>
        /// <returns> список доступных аудиоустройств. </returns>
        private List<CaptureDevice> EnumeratePulse()
        {
            logger.LogDebug("[pulse] enumerate sources");

            // 1) короткий список
            var shortOut = ExecPactl("list short sources");
            logger.LogDebug("[pulse] pactl list short sources (head):\n{Text}",
                Helper.LogTextHelper.TrimLines(shortOut, 25, 8000));

            // 2) грузим описания из json/text
            var descById = BuildPulseDescMapRobust();

            // 3) из short берём id + description
            var raw = new List<(string Id, string? Desc)>();

            // Each short-list line is tab-separated with the source name in the second column;
            // lines with fewer columns are skipped, and a source missing from the description map
            // keeps a null description.
            foreach (var line0 in shortOut.Split('\n'))
            {
                var line = line0.Trim();
                if (string.IsNullOrWhiteSpace(line)) continue;

                // Runs of tabs split as one separator, so an empty column does not produce an
                // empty entry.
                var cols = TabRegex().Split(line);
                if (cols.Length < 2) continue;

                var id = cols[1].Trim();
                if (string.IsNullOrEmpty(id)) continue;

                descById.TryGetValue(id, out var desc);
                raw.Add((id, desc));
            }

            // blacklist
            var nonNull = raw.Where(x => !IsAutoNull(x.Id, x.Desc)).ToList();

            // exclude .monitor
            var noMon = nonNull.Where(x => !IsMonitorName(x.Id));
            // Monitor sources are used only when no other source survives the null-output filter.
            var monOnly = nonNull.Where(x => IsMonitorName(x.Id));

            // fallback: если вообще нет обычных — берём monitor
            var chosen = noMon.Any() ? noMon : monOnly;

            var list = DedupAndMap(chosen);

            logger.LogInformation("[pulse] devices usable={Count}", list.Count);
            logger.LogDebug("[pulse] devices: {Devices}", string.Join(" | ", list.Select(x => $"{x.Id} ({x.DisplayName})")));

            return list;
        }

        /// <summary>
        /// Строит карту соответствия имени устройства PulseAudio и его описания.
        /// </summary>
        /// <returns> соответствие между именем устройства (ключ) и его описанием (значение). </returns>
        private Dictionary<string, string> BuildPulseDescMapRobust()
        {
            // A missing pactl throws here, outside the try blocks, so it is not turned into an
            // empty map like later failures.
            var pactl = toolLocator.WhichOnPath("pactl") ?? throw ErrorExtensions.Throw<NotFoundException>(ErrorRegistry.Common.Audio.PulseAudioNotFound);
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);


            // JSON
            try
            {
                var jResult = processRunner.RunTool(pactl, "-f json list sources");
                // Stderr is parsed when stdout is blank, but only if the exit code is 0.
                var text = !string.IsNullOrWhiteSpace(jResult.Stdout) ? jResult.Stdout : jResult.Stderr;

                if (jResult.ExitCode == 0 && !string.IsNullOrWhiteSpace(text))
                {
                    using var doc = JsonDocument.Parse(text);

                    if (doc.RootElement.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var el in doc.RootElement.EnumerateArray())
                        {
                            if (el.ValueKind != JsonValueKind.Object) continue;

                            string? name = null;
                            string? desc = null;

                            if (el.TryGetProperty("name", out var n) && n.ValueKind == JsonValueKind.String)
                                name = n.GetString();

                            // у некоторых версий есть "description"
                            if (el.TryGetProperty("description", out var d) && d.ValueKind == JsonValueKind.String)
                            {
                                desc = d.GetString();
                            }
                            else if (el.TryGetProperty("properties", out var props) && props.ValueKind == JsonValueKind.Object)
                            {
                                if (props.TryGetProperty("device.description", out var dd) && dd.ValueKind == JsonValueKind.String)
                                    desc = dd.GetString();
                                else if (props.TryGetProperty("node.description", out var nd) && nd.ValueKind == JsonValueKind.String)
                                    desc = nd.GetString();
                                else if (props.TryGetProperty("alsa.card_name", out var ac) && ac.ValueKind == JsonValueKind.String)
                                    desc = ac.GetString();
                            }

                            // Keys compare case-insensitively, and a later entry with the same
                            // name overwrites an earlier one.
                            if (!string.IsNullOrWhiteSpace(name))
                                map[name!] = string.IsNullOrWhiteSpace(desc) ? name! : desc!;
                        }
                    }
                }

                logger.LogDebug("[pulse] json desc map built: {Count}", map.Count);
            }
            catch (Exception ex)
            {
                // If parsing throws midway, entries already added stay, and the text fallback
                // below is then skipped because the map is not empty.
                logger.LogError(ex, "[pulse] json parse/exec failed; will fallback to text parse");
            }

            // TEXT — если JSON не дал данных
            if (map.Count == 0)
            {
                try
                {
                    var tResult = processRunner.RunTool(pactl, "list sources");
                    var txt = tResult.Stdout;

                    // A failed text run returns an empty map, so every device later shows its id
                    // as its display name.
                    if (tResult.ExitCode != 0 || string.IsNullOrWhiteSpace(txt))
                        return map;

                    var reName = AudioInputNameRegex();
                    var reDesc = AudioInputDescriptionRegex();

                    string? curName = null;

                    foreach (var lineRaw in txt.Split('\n'))
                    {
                        var line = lineRaw.TrimEnd();

                        // A "Name:" line (English or Russian label) starts a new block, and the
                        // description lines that follow apply to that most recent name.
                        var mn = reName.Match(line);
                        if (mn.Success)
                        {
                            curName = mn.Groups[1].Value.Trim();
                            // The name is first stored as its own description so that a source
                            // with no description line still gets an entry.
                            if (!string.IsNullOrWhiteSpace(curName) && !map.ContainsKey(curName))
                                map[curName] = curName!; // временно
                        }
                        else if (curName != null)
                        {
                            var md = reDesc.Match(line);
                            if (md.Success)
                            {
                                var d = md.Groups[1].Value.Trim();
                                if (!string.IsNullOrWhiteSpace(d))
                                    map[curName] = d;
                            }
                        }
                    }

                    logger.LogDebug("[pulse] text desc map built: {Count}", map.Count);
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "[pulse] text parse failed");
                }
            }

            return map;
        }

        /// <summary>
        /// Запускает pactl с указанными аргументами и возвращает вывод.
        /// Кидает исключение, если pactl не найден или завершился с ошибкой.
        /// </summary>
        /// <param name="args">Аргументы для pactl (например, "list sources").</param>
        /// <returns>Вывод команды.</returns>
        private string ExecPactl(string args)
        {
            // An empty stdout is treated as an error as well, so a system with no sources ends in
            // a conflict error rather than an empty list.
            var pactl = toolLocator.WhichOnPath("pactl") ?? throw ErrorExtensions.Throw<NotFoundException>(ErrorRegistry.Common.Audio.PulseAudioNotFound);
            var result = processRunner.RunTool(pactl, args);

            if (result.ExitCode != 0 || string.IsNullOrWhiteSpace(result.Stdout))
                throw ErrorExtensions.Throw<ConflictException>(ErrorRegistry.Common.System.UnexpectedError, "Во время работы Pulse-audio возникла ошибка.");

            return result.Stdout;
        }
        #endregion

        #region DSHOW

        /// <summary>
        /// Запускает ffmpeg со списком устройств DirectShow, используя ProcessRunner.
        /// </summary>
        /// <returns> список доступных аудиоустройств. </returns>
        private List<CaptureDevice> EnumerateDshow()
        {
            var devices = new List<CaptureDevice>();

            // 1) Получаем список устройств
            // -list_devices может требовать -i (обычно -i dummy)
            var ffmpeg = toolLocator.ResolveFfmpegPath();

            // The exit code is only logged and never checked; the listing is read from stderr when
            // that is non-blank, otherwise from stdout.
            var listDevicesResult = processRunner.RunTool(ffmpeg, "-hide_banner -f dshow -list_devices true -i dummy");
            var exit = listDevicesResult.ExitCode;
            var stdout = listDevicesResult.Stdout;
            var stderr = listDevicesResult.Stderr;

            var all = !string.IsNullOrWhiteSpace(stderr) ? stderr : stdout;
            logger.LogDebug("[dshow] ffmpeg list_devices exit={Exit}, head:\n{Text}", exit,
                Helper.LogTextHelper.TrimLines(all, maxLines: 40, maxChars: 10000));

            // 2) Парсим friendly name + alt name
            var nameRe = WindowsAudioInputName();
            var altRe = WindowsAudioInputAltName();

            string? lastName = null;

            foreach (var rawLine in all.Split('\n'))
            {
                var line = rawLine.Trim();

                // Only quoted names followed by "(audio)" match, so other devices in the listing
                // are ignored; each match becomes a device with the name as both Id and
                // DisplayName.
                var mName = nameRe.Match(line);
                if (mName.Success)
                {
                    lastName = mName.Groups["name"].Value.Trim();
                    devices.Add(new CaptureDevice { Id = lastName, DisplayName = lastName });
                    continue;
                }

                var mAlt = altRe.Match(line);
                // An alternative name is attached only to the last device added, and only when
                // that device's display name equals the last matched name.
                if (mAlt.Success && lastName != null)
                {
                    var alt = mAlt.Groups["alt"].Value.Trim();
                    var last = devices.LastOrDefault();
                    if (last != null && last.DisplayName == lastName)
                        last.DshowAltName = alt;
                }
            }

            // Дедуп: схлопываем по DisplayName
            var list = devices
                       .GroupBy(d => d.DisplayName, StringComparer.OrdinalIgnoreCase)
                       .Select(g => g.First())
                       .ToList();

            // The count is taken after grouping by display name ignoring case, which keeps the
            // first device of each group along with its alternative name.
            logger.LogInformation("[dshow] devices usable={Count}", list.Count);
            logger.LogDebug("[dshow] devices: {Devices}", string.Join(" | ", list.Select(x => x.DisplayName)));

            return list;
        }
        #endregion

        #region SUBS

        /// <summary>
        /// Matches ".monitor" followed by a dot or the end, so "x.monitor" and "x.monitor.2" count
        /// as monitors while "x.monitored" does not.
        /// </summary>
        private static bool IsMonitorName(string n) => !string.IsNullOrEmpty(n) && MonitorRegex().IsMatch(n);

        /// <summary>
        /// True for names starting with "auto_null" or descriptions such as "Null Output",
        /// "null-output" or "NullOutput"; a blank name returns false whatever the description says.
        /// </summary>
        private static bool IsAutoNull(string? name, string? desc)
        {
            if (string.IsNullOrWhiteSpace(name)) return false;
            if (name.StartsWith("auto_null", StringComparison.OrdinalIgnoreCase)) return true;

            if (!string.IsNullOrWhiteSpace(desc) && AutoNullRegex().IsMatch(desc))
                return true;

            return false;
        }

        /// <summary>
        /// Strips a single trailing ".2", ignoring case: "src.2" becomes "src", while "src.2.2"
        /// becomes "src.2".
        /// </summary>
        private static string BaseNoDot2(string n) => !string.IsNullOrEmpty(n) ? BaseNoDot2Regex().Replace(n, "") : "";

        /// <summary>
        /// Keeps one source per base id, preferring the id without a ".2" suffix, then the
        /// ordinally smaller id; the display name falls back to the id when there is no
        /// description.
        /// </summary>
        private static List<CaptureDevice> DedupAndMap(IEnumerable<(string Id, string? Desc)> items)
        {
            var byBase = new Dictionary<string, (string Id, string? Desc)>(StringComparer.OrdinalIgnoreCase);

            foreach (var it in items)
            {
                var b = BaseNoDot2(it.Id);

                if (!byBase.TryGetValue(b, out var prev))
                {
                    byBase[b] = it;
                    continue;
                }

                // предпочитаем без ".2" (trailing local duplicate)
                var prevDot2 = prev.Id.EndsWith(".2", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
                var itDot2 = it.Id.EndsWith(".2", StringComparison.OrdinalIgnoreCase) ? 1 : 0;

                // Example: "mic.2" is stored first, then "mic" arrives with the same base "mic";
                // itDot2 = 0 < prevDot2 = 1, so "mic" replaces it.
                if (itDot2 < prevDot2 || (itDot2 == prevDot2 && string.CompareOrdinal(it.Id, prev.Id) < 0))
                    byBase[b] = it;
            }

            return byBase.Values
                .Select(x => new CaptureDevice
                {
                    Id = x.Id,
                    DisplayName = string.IsNullOrWhiteSpace(x.Desc) ? x.Id : x.Desc!,
                    PulseDescription = x.Desc
                })
                .OrderBy(x => x.DisplayName, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
        #endregion


        #region GENERATED REGEX

        [GeneratedRegex(@"\.monitor(\.|$)", RegexOptions.IgnoreCase)]
        private static partial Regex MonitorRegex();

        [GeneratedRegex(@"\bnull\s*-?\s*output\b|\bNullOutput\b", RegexOptions.IgnoreCase)]
        private static partial Regex AutoNullRegex();

        [GeneratedRegex(@"\.2$", RegexOptions.IgnoreCase)]
        private static partial Regex BaseNoDot2Regex();

        [GeneratedRegex(@"\t+")]
        private static partial Regex TabRegex();

        /// <summary>
        /// Captures the value after the label with surrounding spaces removed; the lazy group
        /// together with the trailing \s* keeps trailing blanks out of the capture.
        /// </summary>
        [GeneratedRegex(@"^\s*(?:Name|Имя)\s*:\s*(.+?)\s*$", RegexOptions.IgnoreCase)]
        private static partial Regex AudioInputNameRegex();

        [GeneratedRegex(@"^\s*(?:Description|Описание)\s*:\s*(.+?)\s*$", RegexOptions.IgnoreCase)]
        private static partial Regex AudioInputDescriptionRegex();

        /// <summary>
        /// The lazy group stops at the first quote that is followed by "(audio)", so the captured
        /// name contains no closing quote.
        /// </summary>
        [GeneratedRegex("\"(?<name>.+?)\"\\s*\\(audio\\)", RegexOptions.IgnoreCase)]
        private static partial Regex WindowsAudioInputName();

        [GeneratedRegex("Alternative name\\s+\"(?<alt>@device_[^\"]+)\"", RegexOptions.IgnoreCase)]
        private static partial Regex WindowsAudioInputAltName();

        #endregion
    }
}
