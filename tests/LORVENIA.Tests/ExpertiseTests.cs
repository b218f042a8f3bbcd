/*
 * Uploads zipped packages built by PackageFile through the expertises API, then checks the stored
 * rows, audio files and peaks. It also covers listing, deletion, starting a check, downloading
 * audio, export and manual audio. Every package file is written to its own GUID-named folder under
 * app.DataRoot, and ids come from freshly generated XML, so tests in the shared collection do not
 * see each other's data. After each HTTP call, ParticipantAsync reloads the participant by global
 * id so the database state can be compared.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Xml.Serialization;
using LORVENIA.Common.Dto;
using LORVENIA.Common.XmlModels.Expertise;
using LORVENIA.Dal.Enums;
using LORVENIA.Dal.Repositories.Interfaces;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace LORVENIA.Tests;

[Collection("app")]
public class ExpertiseTests(AppFixture app)
{
    private readonly HttpClient _client = app.Client;

    private string NewFolder() => Path.Combine(app.DataRoot, "in-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// Uploads with overwrite refused and fails the test on any non-success status. It returns the
    /// generated XML so callers know the package, exam and participant ids.
    /// </summary>
    private async Task<ExpertisePackageXml> UploadAsync(int participants = 2)
    {
        var xml = PackageFile.NewXml(participants);
        var response = await _client.PostAsJsonAsync("api/expertises/upload-expertise-package",
            new { path = PackageFile.Write(NewFolder(), xml), overwriteAllowed = false });
        response.EnsureSuccessStatusCode();
        return xml;
    }

    /// <summary>
    /// Both collections are included because the tests count and inspect them. SingleAsync throws
    /// on zero or several matches, so a re-upload that left two rows with one GlobalId would fail
    /// here.
    /// </summary>
    private Task<Dal.Models.Participant> ParticipantAsync(Guid globalId) =>
        app.DbAsync(db => db.Participants.Include(p => p.Audios).Include(p => p.Marks).SingleAsync(p => p.GlobalId == globalId));

    [Fact]
    public async Task Upload_StoresThePackageItsAudioAndPeaks()
    {
        var xml = PackageFile.NewXml();

        var response = await _client.PostAsJsonAsync("api/expertises/upload-expertise-package",
            new { path = PackageFile.Write(NewFolder(), xml), overwriteAllowed = false });

        response.EnsureSuccessStatusCode();
        Assert.Equal(xml.Id, (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("uploadedExpertiseId").GetGuid());
        var participant = await ParticipantAsync(xml.Exam.Participants[0].GlobalId);
        // The upload creates a mark row for each of the 13 criteria.
        Assert.Equal(13, participant.Marks.Count);
        var audio = Assert.Single(participant.Audios);
        Assert.Equal(ParticipantAudioKind.OriginalTranscode, audio.Kind);
        Assert.True(audio.IsActive);
        // 4000 bytes of peaks against the 2000 samples the peaks endpoint reports works out to two
        // bytes per sample. The duration window allows ±0.1 s around the one-second clip.
        Assert.Equal(4000, audio.PeaksBlob!.Length);
        Assert.InRange(audio.DurationSec!.Value, 0.9, 1.1);
        // RelativePath is relative to the package's own folder.
        Assert.True(File.Exists(Path.Combine(app.Paths.GetExpertisePackageFolder(xml.Id), audio.RelativePath)));
    }

    [Fact]
    public async Task Upload_MissingFile_Answers400()
    {
        var response = await _client.PostAsJsonAsync("api/expertises/upload-expertise-package",
            new { path = Path.Combine(NewFolder(), "none.zip"), overwriteAllowed = false });

        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
    }

    [Fact]
    public async Task Upload_SamePackageAgain_ConflictsUnlessOverwriteIsAllowed()
    {
        var xml = PackageFile.NewXml(1);
        var path = PackageFile.Write(NewFolder(), xml);
        await _client.PostAsJsonAsync("api/expertises/upload-expertise-package", new { path, overwriteAllowed = false });
        var first = await ParticipantAsync(xml.Exam.Participants[0].GlobalId);

        // The identical package without permission to overwrite must conflict. With permission it
        // must succeed.
        var again = await _client.PostAsJsonAsync("api/expertises/upload-expertise-package", new { path, overwriteAllowed = false });
        var overwritten = await _client.PostAsJsonAsync("api/expertises/upload-expertise-package", new { path, overwriteAllowed = true });

        Assert.Equal(HttpStatusCode.Conflict, again.StatusCode);
        overwritten.EnsureSuccessStatusCode();
        var replaced = await ParticipantAsync(xml.Exam.Participants[0].GlobalId);
        // The overwrite replaces the participant row with a new Id, while still leaving exactly
        // one package row with that id.
        Assert.NotEqual(first.Id, replaced.Id);
        Assert.Equal(1, await app.DbAsync(db => db.ExpertisePackages.CountAsync(p => p.Id == xml.Id)));
    }

    [Fact]
    public async Task Upload_OverwriteWhoseSaveFails_KeepsTheOldPackage()
    {
        var xml = PackageFile.NewXml(1);
        var path = PackageFile.Write(NewFolder(), xml);
        await _client.PostAsJsonAsync("api/expertises/upload-expertise-package", new { path, overwriteAllowed = false });
        var first = await ParticipantAsync(xml.Exam.Participants[0].GlobalId);

        // The database refuses the new exam row, as it would on a full disk.
        await app.DbAsync(db => db.Database.ExecuteSqlRawAsync("CREATE TRIGGER refuse_exam BEFORE INSERT ON Exams BEGIN SELECT RAISE(ABORT, 'refused'); END"));
        HttpResponseMessage overwritten;
        // The finally block drops the trigger even if the request throws, so later tests can still
        // insert exams.
        try
        {
            overwritten = await _client.PostAsJsonAsync("api/expertises/upload-expertise-package", new { path, overwriteAllowed = true });
        }
        finally
        {
            await app.DbAsync(db => db.Database.ExecuteSqlRawAsync("DROP TRIGGER refuse_exam"));
        }

        // The failed overwrite answers 409, and the previous participant row and its audio file
        // are both still in place.
        Assert.Equal(HttpStatusCode.Conflict, overwritten.StatusCode);
        Assert.Equal(first.Id, (await ParticipantAsync(xml.Exam.Participants[0].GlobalId)).Id);
        Assert.True(File.Exists(Path.Combine(app.Paths.GetExpertisePackageFolder(xml.Id), $"{xml.Exam.Participants[0].GlobalId}.ogg")));
    }

    [Fact]
    public async Task PackageIdByExamInfo_IsNullWhenNoExamMatches()
    {
        using var scope = app.Factory.Services.CreateScope();
        var repository = scope.ServiceProvider.GetRequiredService<IExpertisePackageRepository>();

        // An exam id that matches nothing gives null rather than an exception. The other arguments
        // are arbitrary.
        Assert.Null(await repository.GetPackageIdByExamInfoAsync(Guid.NewGuid(), 1, "205", CancellationToken.None));
    }

    [Fact]
    public async Task List_AndDetails_OfAnUploadedPackage()
    {
        var xml = await UploadAsync();

        var list = await _client.GetFromJsonAsync<JsonElement[]>("api/expertises");
        var details = await _client.GetFromJsonAsync<JsonElement>($"api/expertises/{xml.Id}");
        var unknown = await _client.GetAsync($"api/expertises/{Guid.NewGuid()}");

        var item = list!.Single(i => i.GetProperty("expertisePackageId").GetGuid() == xml.Id);
        // The list entry shows the exam date as day.month.year and the expert's surname taken from
        // the XML.
        Assert.Equal("11.02.2026", item.GetProperty("examDate").GetString());
        Assert.Equal("Кузнецова", item.GetProperty("expertLastName").GetString());
        var participants = details.GetProperty("exam").GetProperty("participants").EnumerateArray().ToList();
        Assert.Equal(2, participants.Count);
        // After an upload, every participant has an active audio, and both variants from the XML
        // are present.
        Assert.All(participants, p => Assert.NotEqual(JsonValueKind.Null, p.GetProperty("activeAudioId").ValueKind));
        Assert.Equal(2, details.GetProperty("exam").GetProperty("variants").GetArrayLength());
        Assert.Equal(HttpStatusCode.NotFound, unknown.StatusCode);
    }

    [Fact]
    public async Task Delete_RemovesThePackageAndItsFolder()
    {
        var xml = await UploadAsync(1);

        // The delete is a GET with the package id in the route.
        var response = await _client.GetAsync($"api/expertises/delete/{xml.Id}");

        response.EnsureSuccessStatusCode();
        Assert.False(await app.DbAsync(db => db.ExpertisePackages.AnyAsync(p => p.Id == xml.Id)));
        Assert.False(await app.DbAsync(db => db.Participants.AnyAsync(p => p.GlobalId == xml.Exam.Participants[0].GlobalId)));
        // Directory.EnumerateFiles throws if the folder is gone, so the test expects the folder
        // itself to remain and only its files to be removed.
        Assert.Empty(Directory.EnumerateFiles(app.Paths.GetExpertisePackageFolder(xml.Id)));
    }

    [Fact]
    public async Task StartCheck_PutsTheWorkInProgress()
    {
        var xml = await UploadAsync(1);
        var participant = await ParticipantAsync(xml.Exam.Participants[0].GlobalId);
        // The finally block sets the work back to NotStarted, so no participant is left in
        // progress after the test.
        try
        {
            var response = await _client.GetAsync($"api/expertises/startCheck/{participant.Id}");

            response.EnsureSuccessStatusCode();
            var started = await ParticipantAsync(participant.GlobalId);
            Assert.Equal(ParticipantWorkStatus.InProgress, started.WorkStatus);
            Assert.NotNull(started.CheckStarted);
        }
        finally
        {
            await app.DbAsync(db => db.Participants.Where(p => p.Id == participant.Id)
                .ExecuteUpdateAsync(s => s.SetProperty(p => p.WorkStatus, ParticipantWorkStatus.NotStarted)));
        }
    }

    [Fact]
    public async Task AudioFile_AndPeaks_OfAnAudioRow()
    {
        var xml = await UploadAsync(1);
        var audio = (await ParticipantAsync(xml.Exam.Participants[0].GlobalId)).Audios.Single();

        var file = await _client.GetByteArrayAsync($"api/expertises/audios/{audio.Id}/file");
        var peaks = await _client.GetFromJsonAsync<JsonElement>($"api/expertises/audios/{audio.Id}/peaks");

        // The file endpoint returns the stored bytes unchanged.
        Assert.Equal(await File.ReadAllBytesAsync(Path.Combine(app.Paths.GetExpertisePackageFolder(xml.Id), audio.RelativePath)), file);
        Assert.Equal(2000, peaks.GetProperty("samples").GetInt32());
        Assert.InRange(peaks.GetProperty("durationSec").GetDouble(), 0.9, 1.1);
        var values = peaks.GetProperty("peaks").EnumerateArray().Select(v => v.GetSingle()).ToList();
        Assert.Equal(2000, values.Count);
        // The sine tone gives peaks no higher than 1 and clearly above silence, which shows the
        // values are scaled to a 0 to 1 range.
        Assert.InRange(values.Max(), 0.05f, 1f);
    }

    [Fact]
    public async Task Export_WritesTheResultsForTheManagementSide()
    {
        var xml = await UploadAsync(1);
        var participant = await ParticipantAsync(xml.Exam.Participants[0].GlobalId);
        // The variant is looked up by exam and value, so the export must report the second variant
        // rather than the first.
        var variantId = await app.DbAsync(db => db.ExamVariants.Where(v => v.ExamId == participant.ExamId && v.Value == "102").Select(v => v.Id).SingleAsync());
        await _client.PostAsJsonAsync("api/ParticipantMarks/save", new
        {
            participantId = participant.Id, variantId, reviewTime = 300,
            marks = new[] { new { criteriaId = 2, value = 1 }, new { criteriaId = 13, value = 1 } }
        });
        var folder = NewFolder();

        var response = await _client.PostAsJsonAsync($"api/expertises/{xml.Id}/export", new { basePath = folder });

        response.EnsureSuccessStatusCode();
        var path = (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("filePath").GetString()!;
        // The .is9m file is XML that deserializes into ExpertiseExportDto.
        Assert.Equal(".is9m", Path.GetExtension(path));
        using var stream = File.OpenRead(path);
        var dto = (ExpertiseExportDto)new XmlSerializer(typeof(ExpertiseExportDto)).Deserialize(stream)!;
        Assert.Equal(xml.Exam.Id, dto.ExamId);
        Assert.Equal(xml.Id, dto.ExpertisePackageId);
        var item = Assert.Single(dto.Participants);
        Assert.Equal(participant.GlobalId, item.ParticipantId);
        Assert.Equal(300, item.ExpertiseDuration);
        // The variant's string value "102" is exported as the number 102. C01 stays 0 because no
        // mark was sent for it.
        Assert.Equal(102, item.VariantNumber);
        Assert.Equal((0, 1, 1), (item.Score!.C01, item.Score.C02, item.Score.C13));
    }

    [Fact]
    public async Task ManualAudio_UploadOnceThenDelete()
    {
        var xml = await UploadAsync(1);
        var globalId = xml.Exam.Participants[0].GlobalId;
        var original = (await ParticipantAsync(globalId)).Audios.Single();
        // The manual clip is two seconds long, so its duration can be told apart from the
        // one-second clip that came with the package.
        var body = new { expertisePackageId = xml.Id, participantGlobalId = globalId, path = PackageFile.MakeOgg(Path.Combine(app.DataRoot, $"manual-{globalId}.ogg"), 2) };

        var uploaded = await _client.PostAsJsonAsync("api/expertises/upload-manual-audio", body);
        // The same upload a second time conflicts while a manual recording is already present.
        var twice = await _client.PostAsJsonAsync("api/expertises/upload-manual-audio", body);

        uploaded.EnsureSuccessStatusCode();
        Assert.Equal(HttpStatusCode.Conflict, twice.StatusCode);
        var withManual = await ParticipantAsync(globalId);
        Assert.True(withManual.IsManualAudioUploaded);
        var manual = withManual.Audios.Single(a => a.IsActive);
        Assert.Equal(ParticipantAudioKind.Manual, manual.Kind);
        Assert.InRange(manual.DurationSec!.Value, 1.9, 2.1);

        // HttpRequestMessage is built by hand because the JSON body has to travel with a DELETE.
        var delete = () => _client.SendAsync(new HttpRequestMessage(HttpMethod.Delete, "api/expertises/delete-manual-audio")
        {
            Content = JsonContent.Create(new { expertisePackageId = xml.Id, participantGlobalId = globalId })
        });
        var deleted = await delete();
        var deletedAgain = await delete();

        deleted.EnsureSuccessStatusCode();
        // Deleting the manual audio makes the package's own recording active again. Only that
        // audio row remains, the manual file is removed, and a second delete answers 400.
        Assert.Equal(original.Id, (await deleted.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("activeAudioId").GetGuid());
        var restored = await ParticipantAsync(globalId);
        Assert.False(restored.IsManualAudioUploaded);
        Assert.Equal(original.Id, Assert.Single(restored.Audios).Id);
        Assert.True(restored.Audios.Single().IsActive);
        Assert.False(File.Exists(Path.Combine(app.Paths.GetExpertisePackageFolder(xml.Id), manual.RelativePath)));
        Assert.Equal(HttpStatusCode.BadRequest, deletedAgain.StatusCode);
    }
}
