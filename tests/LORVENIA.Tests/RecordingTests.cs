/*
 * Integration tests that drive the recording API through the shared fixture's HTTP client and
 * database. Most tests seed an exam through AddRecordedExamAsync, which adds one device recording
 * and one participant slice and writes a raw PCM file with a tone in its middle second. They then
 * ask the endpoints to list, cut, export or convert that audio. PeakOf decodes the returned Ogg
 * with ffmpeg to tell the tone from silence. The tech-preparation test instead records live from
 * the stub sine device and stops that recording in a finally block.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using LORVENIA.Dal.Models;
using Microsoft.EntityFrameworkCore;

namespace LORVENIA.Tests;

/// <summary>
/// Recording jobs. The capture device is the sine source that stubs/audio-device.sh loads.
/// </summary>
[Collection("app")]
public class RecordingTests(AppFixture app)
{
    /// <summary>
    /// One client from the fixture is shared by every test in the "app" collection.
    /// </summary>
    private readonly HttpClient _client = app.Client;

    [Fact]
    public async Task TechPreparation_RecordsTheSineSourceUntilStopped()
    {
        var examId = Guid.NewGuid();
        var folder = app.Paths.GetTechPreparationFolder(examId);

        // The try/finally below makes sure stop is sent even when an assertion fails, so the live
        // capture never outlives the test.
        var start = await _client.PostAsJsonAsync("api/tech-preparation/start", new { examId });
        start.EnsureSuccessStatusCode();
        try
        {
            // A second start for the same examId must come back as a 500 carrying the exact
            // message text in the "message" property.
            var again = await _client.PostAsJsonAsync("api/tech-preparation/start", new { examId });
            Assert.Equal(HttpStatusCode.InternalServerError, again.StatusCode);
            Assert.Equal("Запись уже идет", (await again.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("message").GetString());

            // The capture file name is built from the examId and the stub device's name.
            var pcm = Path.Combine(folder, $"exam_{examId}_lorvenia_sine_mic.pcm");
            // Two size readings 800 ms apart show whether data is still being appended to the PCM.
            await Task.Delay(800);
            var first = new FileInfo(pcm).Length;
            await Task.Delay(800);
            Assert.True(new FileInfo(pcm).Length > first, "the PCM should grow while recording");
        }
        finally
        {
            var stop = await _client.PostAsJsonAsync("api/tech-preparation/stop", new { examId });
            stop.EnsureSuccessStatusCode();
        }

        // After stop, the tech-preparation folder is expected to hold no files or subfolders at
        // all.
        Assert.Empty(Directory.EnumerateFileSystemEntries(folder));
    }

    [Fact]
    public async Task TechPreparationForm_AddsACheckToTheExam()
    {
        var examId = (await app.AddPackageAsync(1)).Exam.Id;

        // This endpoint takes a form-url-encoded body, not JSON.
        var response = await _client.PostAsync("api/tech-preparation", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["ExamId"] = examId.ToString(), ["InputDeviceName"] = "Микрофон", ["OutputDeviceName"] = "Динамики"
        }));

        response.EnsureSuccessStatusCode();
        // SingleAsync fails unless the exam has exactly one check.
        var check = await app.DbAsync(db => db.Exams.Where(e => e.Id == examId).SelectMany(e => e.Checks).SingleAsync());
        Assert.Equal(("Микрофон", "Динамики"), (check.InputDeviceName, check.OutputDeviceName));
        // FinishedAt is compared against local time, so it must be stamped within the last minute.
        Assert.InRange(check.FinishedAt, DateTime.Now.AddMinutes(-1), DateTime.Now);
    }

    /// <summary>
    /// An exam recorded on one device for 3 s: silence, one second of a loud 440 Hz tone, silence;
    /// the first participant's answer is the tone.
    /// </summary>
    private async Task<(Exam Exam, DeviceInfo Device)> AddRecordedExamAsync()
    {
        var package = await app.AddPackageAsync(2);
        var exam = package.Exam;
        var device = new DeviceInfo { Id = Guid.NewGuid(), DeviceSystemName = "alsa_input.usb mic", DeviceDisplayName = "USB Mic" };
        // The recording spans 0 to 3000 ms, matching the 3 s of samples written below.
        var recording = new StreamingRecording { Id = Guid.NewGuid(), ExamId = exam.Id, DeviceInfo = device, RecordingStartOffset = 0, RecordingEndOffset = 3000 };
        await app.DbAsync(db =>
        {
            db.StreamingRecordings.Add(recording);
            // The slice covers 1000 to 2000 ms, which is exactly the second that holds the tone.
            db.ParticipantStreamingSlices.Add(new ParticipantStreamingSlice
            {
                Id = Guid.NewGuid(), ExamId = exam.Id, ParticipantId = exam.Participants.First().Id,
                StreamingRecordingId = recording.Id, StartOffsetMs = 1000, EndOffsetMs = 2000
            });
            return db.SaveChangesAsync();
        });

        // 3 s of 16-bit mono at 44100 Hz gives 3 * 44100 * 2 = 264600 bytes, and the zeros stand
        // for silence.
        var samples = new byte[3 * 44100 * 2];
        // Only sample indexes 44100 to 88199 are filled, which is seconds 1 to 2; the amplitude of
        // 16000 puts the peak inside the 10000 to 32767 range the tests assert.
        for (var i = 44100; i < 2 * 44100; i++)
            BitConverter.GetBytes((short)(16000 * Math.Sin(2 * Math.PI * 440 * i / 44100))).CopyTo(samples, i * 2);
        // The space in the system name "alsa_input.usb mic" becomes an underscore in the file
        // name, so the server is expected to look up the file under that form.
        await File.WriteAllBytesAsync(Path.Combine(app.Paths.GetExamAudioFolder(exam.Id), $"exam_{exam.Id}_alsa_input.usb_mic.pcm"), samples);
        return (exam, device);
    }

    private static int PeakOf(byte[] ogg)
    {
        // ffmpeg reads the Ogg from stdin and writes mono signed 16-bit little-endian raw samples
        // to stdout.
        var psi = new ProcessStartInfo("ffmpeg", ["-loglevel", "error", "-i", "pipe:0", "-ac", "1", "-f", "s16le", "pipe:1"])
        {
            RedirectStandardInput = true, RedirectStandardOutput = true
        };
        using var ffmpeg = Process.Start(psi)!;
        // Stdin is written on a separate task while stdout is read here, so neither side blocks
        // when a pipe buffer fills.
        var writing = Task.Run(() => { ffmpeg.StandardInput.BaseStream.Write(ogg); ffmpeg.StandardInput.Close(); });
        using var pcm = new MemoryStream();
        ffmpeg.StandardOutput.BaseStream.CopyTo(pcm);
        writing.Wait();
        var data = pcm.ToArray();
        // The cast to int comes before Math.Abs, so a sample of -32768 cannot overflow;
        // DefaultIfEmpty makes empty output yield a peak of 0.
        return Enumerable.Range(0, data.Length / 2).Select(i => Math.Abs((int)BitConverter.ToInt16(data, i * 2))).DefaultIfEmpty().Max();
    }

    [Fact]
    public async Task ParticipantListRecordings_ListsSlicesAndDevices()
    {
        var (exam, device) = await AddRecordedExamAsync();
        // Only the first participant has a slice, so the second is expected to list none.
        var (first, second) = (exam.Participants.First(), exam.Participants.Last());

        var response = await _client.PostAsJsonAsync(
            $"api/recorded-audio/exams/{exam.Id}/participant-list-recordings", new[] { first.Id, second.Id });

        var result = await response.Content.ReadFromJsonAsync<JsonElement>();
        var listedDevice = Assert.Single(result.GetProperty("devices").EnumerateArray());
        Assert.Equal(device.Id, listedDevice.GetProperty("deviceInfoId").GetGuid());
        // totalDurationMs is 3000, the span from RecordingStartOffset 0 to RecordingEndOffset
        // 3000.
        Assert.Equal(3000, listedDevice.GetProperty("totalDurationMs").GetInt64());
        var participants = result.GetProperty("participants").EnumerateArray().ToDictionary(p => p.GetProperty("participantId").GetGuid());
        var slice = Assert.Single(participants[first.Id].GetProperty("slices").EnumerateArray());
        Assert.Equal((1000, 2000), (slice.GetProperty("startOffsetMs").GetInt64(), slice.GetProperty("endOffsetMs").GetInt64()));
        Assert.Equal(device.Id, slice.GetProperty("deviceInfoId").GetGuid());
        Assert.Empty(participants[second.Id].GetProperty("slices").EnumerateArray());
        Assert.Equal("ИвановВ Пётр Ильич", participants[first.Id].GetProperty("fio").GetString());
    }

    [Fact]
    public async Task AudioRange_IsCutAtTheRequestedOffsets()
    {
        var (exam, device) = await AddRecordedExamAsync();
        var url = $"api/recorded-audio/exams/{exam.Id}/devices/{device.Id}/audio-range";

        // 1100 to 1900 ms sits inside the tone with a 100 ms margin on each side, and 2100 to 2900
        // ms sits inside the trailing silence.
        var tone = await _client.PostAsJsonAsync(url, new { startOffsetMs = 1100, endOffsetMs = 1900 });
        var silence = await _client.PostAsJsonAsync(url, new { startOffsetMs = 2100, endOffsetMs = 2900 });

        Assert.Equal("audio/ogg", tone.Content.Headers.ContentType!.MediaType);
        Assert.InRange(PeakOf(await tone.Content.ReadAsByteArrayAsync()), 10000, 32767);
        // A peak of up to 1000 is allowed for silence to absorb encoder noise.
        Assert.InRange(PeakOf(await silence.Content.ReadAsByteArrayAsync()), 0, 1000);
    }

    [Fact]
    public async Task AudioRange_RejectsBadRangesAndForeignDevices()
    {
        var (exam, device) = await AddRecordedExamAsync();
        // The doubled braces leave a literal {0} in the URL for string.Format to fill in later.
        var url = $"api/recorded-audio/exams/{exam.Id}/devices/{{0}}/audio-range";

        // The three requests cover three rejections: an end before the start, a start equal to the
        // 3000 ms recording end, and a device id that is not in the exam.
        var reversed = await _client.PostAsJsonAsync(string.Format(url, device.Id), new { startOffsetMs = 2000, endOffsetMs = 1000 });
        var pastTheEnd = await _client.PostAsJsonAsync(string.Format(url, device.Id), new { startOffsetMs = 3000, endOffsetMs = 3500 });
        var unknown = await _client.PostAsJsonAsync(string.Format(url, Guid.NewGuid()), new { startOffsetMs = 0, endOffsetMs = 1000 });

        Assert.Equal(HttpStatusCode.BadRequest, reversed.StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, pastTheEnd.StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, unknown.StatusCode);
    }

    [Fact]
    public async Task ExportSlices_ExportsTheGoodItemsAndReportsTheBadOne()
    {
        var (exam, device) = await AddRecordedExamAsync();
        var participantId = exam.Participants.First().Id;
        // A fresh folder under DataRoot keeps this test's export apart from other runs.
        var folder = Path.Combine(app.DataRoot, "slices-" + Guid.NewGuid().ToString("N"));
        var badDevice = Guid.NewGuid();

        var response = await _client.PostAsJsonAsync($"api/recorded-audio/exams/{exam.Id}/export-streaming-slices", new
        {
            basePath = folder,
            items = new[]
            {
                new { participantId, deviceInfoId = device.Id, startOffsetMs = 1000L, endOffsetMs = 2000L },
                new { participantId, deviceInfoId = badDevice, startOffsetMs = 0L, endOffsetMs = 1000L }
            }
        });

        // A single bad item makes the whole response a 400, yet the body still lists the item that
        // was exported.
        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        var result = await response.Content.ReadFromJsonAsync<JsonElement>();
        var exported = Assert.Single(result.GetProperty("exported").EnumerateArray());
        var path = exported.GetProperty("filePath").GetString()!;
        Assert.Equal(folder, Path.GetDirectoryName(path));
        Assert.InRange(PeakOf(await File.ReadAllBytesAsync(path)), 10000, 32767);
        Assert.Equal(badDevice, Assert.Single(result.GetProperty("errors").EnumerateArray()).GetProperty("deviceInfoId").GetGuid());
    }

    [Fact]
    public async Task ConvertPcmToOgg_ConvertsAnEndedExam_WhoseRangesAreThenCutFromTheOgg()
    {
        var (exam, device) = await AddRecordedExamAsync();
        // EndDateTime is set so the exam counts as ended before conversion is requested.
        await app.DbAsync(db => db.Exams.Where(e => e.Id == exam.Id).ExecuteUpdateAsync(s => s.SetProperty(e => e.EndDateTime, DateTime.Now)));
        var folder = app.Paths.GetExamAudioFolder(exam.Id);

        var response = await _client.PostAsJsonAsync("api/stream-recording/stream-recordings/convert-pcm-to-ogg", new { examId = exam.Id });

        var result = await response.Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal(1, result.GetProperty("convertedExams").GetInt32());
        var ogg = Path.Combine(folder, $"exam_{exam.Id}_alsa_input.usb_mic.ogg");
        Assert.True(new FileInfo(ogg).Length > 0);
        // The PCM file must be gone after a successful conversion, leaving only the Ogg.
        Assert.False(File.Exists(Path.ChangeExtension(ogg, ".pcm")));
        Assert.True(await app.DbAsync(db => db.Exams.Where(e => e.Id == exam.Id).Select(e => e.IsStreamRecordingConverted).SingleAsync()));

        // With the PCM deleted, this cut has to come from the Ogg and must still contain the tone.
        var range = await _client.PostAsJsonAsync($"api/recorded-audio/exams/{exam.Id}/devices/{device.Id}/audio-range",
            new { startOffsetMs = 1100, endOffsetMs = 1900 });
        Assert.InRange(PeakOf(await range.Content.ReadAsByteArrayAsync()), 10000, 32767);
    }
}
