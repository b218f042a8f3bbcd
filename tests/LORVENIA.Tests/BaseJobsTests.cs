/*
 * Drives the HTTP API through the fixture's shared client and checks the effects in the database
 * and on disk. It covers seeding, criteria PDF export, variants, saving marks, saving on exit,
 * participant lists and patches, audio serving, audio reassignment and audio reset. Data comes
 * from app.AddPackageAsync, whose participants, variants and marks the tests read back. Folders
 * come from app.Paths, so files land where the API looks for them. Error cases assert the status
 * code and, where it matters, the problem+json body and its error code.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using LORVENIA.Bll.Features.Participants.ResetAudio;
using LORVENIA.Bll.Services.Seeding;
using LORVENIA.Common.ErrorHandling.StationsError;
using LORVENIA.Dal.Enums;
using LORVENIA.Dal.Models;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace LORVENIA.Tests;

[Collection("app")]
public class BaseJobsTests(AppFixture app)
{
    private readonly HttpClient _client = app.Client;

    [Fact]
    public async Task Start_SeedsAdminAndThirteenCriteriaOnce()
    {
        // Seeding runs again on an application that is already started. Exactly one admin
        // afterwards shows that a repeated SeedAsync adds no duplicate.
        using (var scope = app.Factory.Services.CreateScope())
            await scope.ServiceProvider.GetRequiredService<ISeedingService>().SeedAsync();

        var criteria = await _client.GetFromJsonAsync<JsonElement[]>("api/Criteria");

        Assert.Equal(13, criteria!.Length);
        Assert.Equal("Ч1", criteria[0].GetProperty("name").GetString());
        Assert.Equal(3, criteria[8].GetProperty("maxValue").GetInt32());
        Assert.Equal(1, await app.DbAsync(db => db.Users.CountAsync(u => u.Username == "admin")));
    }

    [Fact]
    public async Task CriteriaPdf_IsWrittenToTheGivenFolder()
    {
        // A GUID-named subfolder ensures that only this request's PDF can satisfy the directory
        // and content checks.
        var folder = Path.Combine(app.DataRoot, "pdf-" + Guid.NewGuid().ToString("N"));

        var response = await _client.PostAsJsonAsync("api/Criteria/export/pdf", new { basePath = folder });

        response.EnsureSuccessStatusCode();
        var body = await response.Content.ReadFromJsonAsync<JsonElement>();
        var path = body.GetProperty("filePath").GetString()!;
        Assert.Equal(folder, Path.GetDirectoryName(path));
        // The text read starts with the PDF signature only if the file is a real PDF rather than
        // an empty or error file.
        Assert.StartsWith("%PDF", await File.ReadAllTextAsync(path));
    }

    [Fact]
    public async Task Variants_OfAPackage()
    {
        var package = await app.AddPackageAsync();

        var variants = await _client.GetFromJsonAsync<JsonElement[]>($"api/Variant?expertisePackageId={package.Id}");

        Assert.Equal("101", Assert.Single(variants!).GetProperty("value").GetString());
    }

    [Fact]
    public async Task SaveMarks_CompletesTheWork()
    {
        var package = await app.AddPackageAsync(1);
        var participant = package.Exam.Participants.Single();
        var variantId = package.Exam.Variants.Single().Id;

        // Only two mark values are sent. The 13 rows checked afterwards show the participant is
        // left with a row for every criterion, not just the ones in the request. The 95 seconds
        // sent as reviewTime become ReviewTimeSeconds.
        var response = await _client.PostAsJsonAsync("api/ParticipantMarks/save", new
        {
            participantId = participant.Id,
            variantId,
            reviewTime = 95,
            marks = new[] { new { criteriaId = 1, value = 1 }, new { criteriaId = 9, value = 3 } }
        });

        response.EnsureSuccessStatusCode();
        var saved = await app.DbAsync(db => db.Participants.Include(p => p.Marks).SingleAsync(p => p.Id == participant.Id));
        Assert.Equal(ParticipantWorkStatus.Completed, saved.WorkStatus);
        Assert.Equal(95, saved.ReviewTimeSeconds);
        Assert.Equal(variantId, saved.VariantId);
        Assert.Equal(13, saved.Marks.Count);
        Assert.Equal(3, saved.Marks.Single(m => m.CriteriaId == 9).Value);
    }

    [Fact]
    public async Task SaveMarks_InsertsAMarkTheParticipantHasNoRowFor()
    {
        var package = await app.AddPackageAsync(1);
        var id = package.Exam.Participants.Single().Id;
        // ExecuteDeleteAsync removes the rows for criteria 2 and 9 straight in the database. The
        // save must therefore insert those marks instead of updating rows that are no longer
        // there.
        await app.DbAsync(db => db.Set<ParticipantMark>().Where(m => m.ParticipantId == id && (m.CriteriaId == 2 || m.CriteriaId == 9)).ExecuteDeleteAsync());

        var response = await _client.PostAsJsonAsync("api/ParticipantMarks/save", new
        {
            participantId = id,
            variantId = package.Exam.Variants.Single().Id,
            marks = new[] { new { criteriaId = 2, value = 1 }, new { criteriaId = 9, value = 2 } }
        });

        response.EnsureSuccessStatusCode();
        var marks = await app.DbAsync(db => db.Set<ParticipantMark>().Where(m => m.ParticipantId == id).ToListAsync());
        Assert.Equal(1, marks.Single(m => m.CriteriaId == 2).Value);
        Assert.Equal(2, marks.Single(m => m.CriteriaId == 9).Value);
    }

    [Fact]
    public async Task SaveMarks_UnknownParticipant_AnswersProblemJson404()
    {
        // A random participant id matches no row, and the body carries no marks at all.
        var response = await _client.PostAsJsonAsync("api/ParticipantMarks/save", new { participantId = Guid.NewGuid(), variantId = 1 });

        Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
        Assert.Equal("application/problem+json", response.Content.Headers.ContentType!.MediaType);
        var problem = await response.Content.ReadFromJsonAsync<JsonElement>();
        // The code is checked against the registry entry and also as a literal. Changing the
        // registry's number therefore breaks this test as well.
        Assert.Equal(ErrorRegistry.Expertise.Participant.NotFound.Code, problem.GetProperty("errorCode").GetInt32());
        Assert.Equal(100301, problem.GetProperty("errorCode").GetInt32());
        Assert.Equal("Участник не найден.", problem.GetProperty("title").GetString());
    }

    [Fact]
    public async Task SaveOnExit_AddsTheTimeSinceTheCheckStarted()
    {
        var package = await app.AddPackageAsync(1);
        var id = package.Exam.Participants.Single().Id;
        // Sets up a check that has been in progress for 40 seconds with 10 seconds already
        // recorded.
        await app.DbAsync(async db =>
        {
            var p = await db.Participants.SingleAsync(x => x.Id == id);
            p.WorkStatus = ParticipantWorkStatus.InProgress;
            p.CheckStarted = DateTime.UtcNow.AddSeconds(-40);
            p.ReviewTimeSeconds = 10;
            return await db.SaveChangesAsync();
        });

        // The route carries the current Unix time in seconds.
        var response = await _client.GetAsync($"api/ParticipantMarks/saveOnExit/{DateTimeOffset.UtcNow.ToUnixTimeSeconds()}");

        response.EnsureSuccessStatusCode();
        var saved = await app.DbAsync(db => db.Participants.SingleAsync(p => p.Id == id));
        Assert.Equal(ParticipantWorkStatus.NotStarted, saved.WorkStatus);
        // 10 recorded plus about 40 elapsed gives 50. The upper bound of 55 leaves room for a slow
        // run. The work also goes back to NotStarted.
        Assert.InRange(saved.ReviewTimeSeconds!.Value, 50, 55);
    }

    [Fact]
    public async Task Participants_OfAnExam_SortedBySurname()
    {
        var package = await app.AddPackageAsync(2);

        var list = await _client.GetFromJsonAsync<JsonElement[]>($"api/participants/{package.Exam.Id}/participants");

        // Assert.Equal compares the two sequences element by element, so the order of the surnames
        // is part of the check.
        Assert.Equal(["ИвановБ", "ИвановВ"], list!.Select(p => p.GetProperty("lastName").GetString()));
        Assert.Equal("12", list[0].GetProperty("auditoriumNumber").GetString());
    }

    [Fact]
    public async Task Marks_OfAParticipant()
    {
        var package = await app.AddPackageAsync(1);
        var participant = package.Exam.Participants.Single();
        // Only criterion 4 gets a value, 2.
        await _client.PostAsJsonAsync("api/ParticipantMarks/save", new
        {
            participantId = participant.Id,
            variantId = package.Exam.Variants.Single().Id,
            marks = new[] { new { criteriaId = 4, value = 2 } }
        });

        var marks = await _client.GetFromJsonAsync<JsonElement>($"api/participants/{participant.Id}/marks");

        // participantFio joins the surname, first name and patronymic with single spaces.
        Assert.Equal("ИвановБ Пётр Ильич", marks.GetProperty("participantFio").GetString());
        Assert.Equal("101", marks.GetProperty("variantNumber").GetString());
        var items = marks.GetProperty("marks").EnumerateArray().ToList();
        // All 13 criteria are listed. The test expects the fourth item to carry the saved 2 and a
        // criterion without a value to read 0.
        Assert.Equal(13, items.Count);
        Assert.Equal("П1", items[3].GetProperty("criteriaName").GetString());
        Assert.Equal(2, items[3].GetProperty("mark").GetInt32());
        Assert.Equal(0, items[0].GetProperty("mark").GetInt32());
    }

    [Fact]
    public async Task Marks_OfAnUnknownParticipant_Answer404()
    {
        var response = await _client.GetAsync($"api/participants/{Guid.NewGuid()}/marks");

        Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
    }

    [Fact]
    public async Task Audio_AndTempAudio_AreServedFromTheirFolders()
    {
        var examId = Guid.NewGuid();
        var globalId = Guid.NewGuid();
        // WriteAllTextAsync needs the directory to exist, so the test passes only if these path
        // helpers return existing folders.
        await File.WriteAllTextAsync(Path.Combine(app.Paths.GetExamAudioFolder(examId), $"{globalId}.ogg"), "stored");
        await File.WriteAllTextAsync(Path.Combine(app.Paths.GetTempExamImportFolder(examId), $"{globalId}.ogg"), "temp");

        var stored = await _client.GetAsync($"api/participants/{examId}/participant/{globalId}/audio");
        var temp = await _client.GetAsync($"api/participants/{examId}/participant/{globalId}/audio-temp");
        // A global id with no file on disk answers 404.
        var missing = await _client.GetAsync($"api/participants/{examId}/participant/{Guid.NewGuid()}/audio");

        Assert.Equal("audio/ogg", stored.Content.Headers.ContentType!.MediaType);
        Assert.Equal("stored", await stored.Content.ReadAsStringAsync());
        Assert.Equal("temp", await temp.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.NotFound, missing.StatusCode);
    }

    [Fact]
    public async Task AudioInfo_OfTheRequestedParticipants()
    {
        var package = await app.AddPackageAsync(2);
        var participant = package.Exam.Participants.First();

        // The same id is sent twice, yet exactly one entry comes back, so duplicate ids collapse.
        var response = await _client.PostAsJsonAsync("api/participants/audio-info", new { participantIds = new[] { participant.Id, participant.Id } });

        var info = Assert.Single((await response.Content.ReadFromJsonAsync<JsonElement[]>())!);
        Assert.Equal(participant.GlobalId, info.GetProperty("globalId").GetGuid());
        Assert.Equal("ИвановВ Пётр Ильич", info.GetProperty("fullName").GetString());
        Assert.Equal("12", info.GetProperty("auditory").GetString());
        // No file was written and the flag was not set, so hasAudio is false.
        Assert.False(info.GetProperty("hasAudio").GetBoolean());
    }

    [Fact]
    public async Task Patch_UpdatesTheParticipants()
    {
        var package = await app.AddPackageAsync(1);
        var id = package.Exam.Participants.Single().Id;

        // @class escapes the C# keyword so the JSON property is "class". auditory is sent as the
        // number 7 and stored as the string "7", and status is sent as the enum's integer.
        var response = await _client.PatchAsJsonAsync("api/participants", new
        {
            items = new[] { new { participantId = id, isOvz = true, @class = "9Б", auditory = 7, status = (int)ParticipantStatus.Removed } }
        });

        response.EnsureSuccessStatusCode();
        var saved = await app.DbAsync(db => db.Participants.SingleAsync(p => p.Id == id));
        Assert.True(saved.IsOvz);
        Assert.Equal("9Б", saved.Class);
        Assert.Equal("7", saved.Auditory);
        Assert.Equal(ParticipantStatus.Removed, saved.Status);
    }

    [Fact]
    public async Task Patch_WithoutItems_Answers400()
    {
        // An empty items array is rejected with 400.
        var response = await _client.PatchAsJsonAsync("api/participants", new { items = Array.Empty<object>() });

        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
    }

    [Fact]
    public async Task ReassignAudio_SwapsFilesAndAnswerDetails()
    {
        var package = await app.AddPackageAsync(2);
        var examId = package.Exam.Id;
        var (p1, p2) = (package.Exam.Participants.First(), package.Exam.Participants.Last());
        var folder = app.Paths.GetExamAudioFolder(examId);
        await File.WriteAllTextAsync(Path.Combine(folder, $"{p1.GlobalId}.ogg"), "first");
        await File.WriteAllTextAsync(Path.Combine(folder, $"{p2.GlobalId}.ogg"), "second");
        // Left by an interrupted run; the swap replaces it.
        await File.WriteAllTextAsync(Path.Combine(folder, $"tmp_{p2.GlobalId}.ogg"), "stale");
        // Both participants are marked as having audio, and only p2 gets an answer length of 42.
        // After the swap p1 should hold that 42, which shows the answer details move together with
        // the file.
        await app.DbAsync(async db =>
        {
            var rows = await db.Participants.Where(p => p.ExamId == examId).ToListAsync();
            rows.ForEach(p => p.HasAudio = true);
            rows.Single(p => p.Id == p2.Id).AnswerLength = 42;
            return await db.SaveChangesAsync();
        });

        // The two items exchange global ids, so each participant takes the other's recording.
        var response = await _client.PostAsJsonAsync("api/participants/reassign-audio", new
        {
            examId,
            items = new[] { new { participantId = p1.Id, newGlobalId = p2.GlobalId }, new { participantId = p2.Id, newGlobalId = p1.GlobalId } }
        });

        response.EnsureSuccessStatusCode();
        var result = await response.Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal(2, result.GetProperty("assignedCount").GetInt32());
        // The file contents have changed places, and the stale tmp_ file left beforehand did not
        // stop the swap.
        Assert.Equal("second", await File.ReadAllTextAsync(Path.Combine(folder, $"{p1.GlobalId}.ogg")));
        Assert.Equal("first", await File.ReadAllTextAsync(Path.Combine(folder, $"{p2.GlobalId}.ogg")));
        var saved = await app.DbAsync(db => db.Participants.SingleAsync(p => p.Id == p1.Id));
        Assert.Equal(42, saved.AnswerLength);
        // The participant who received a recording is flagged as having replaced audio.
        Assert.True(saved.IsAudioReplaced);
    }

    [Fact]
    public async Task ResetAudio_DeletesTheRecordingNamedByGlobalId()
    {
        var package = await app.AddPackageAsync(1);
        var participant = package.Exam.Participants.Single();
        var file = Path.Combine(app.Paths.GetExamAudioFolder(package.Exam.Id), $"{participant.GlobalId}.ogg");
        await File.WriteAllTextAsync(file, "audio");

        using var scope = app.Factory.Services.CreateScope();
        // The reset command goes through the mediator with the default password as its second
        // argument. The recording is found by the participant's GlobalId, not by the participant's
        // database Id.
        var result = await scope.ServiceProvider.GetRequiredService<IMediator>().Send(new ResetParticipantAudioCommand(participant.Id, "123456"));

        Assert.Equal(ResetAudioStatus.Success, result.Status);
        Assert.False(File.Exists(file));
    }

    [Fact]
    public async Task ReassignAudio_WithOneItem_Answers400()
    {
        // A single item with no new global id fails validation, so the test expects 400 with the
        // registry's validation error code.
        var response = await _client.PostAsJsonAsync("api/participants/reassign-audio", new
        {
            examId = Guid.NewGuid(),
            items = new[] { new { participantId = Guid.NewGuid(), newGlobalId = (Guid?)null } }
        });

        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        var problem = await response.Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal(ErrorRegistry.Common.System.ValidationError.Code, problem.GetProperty("errorCode").GetInt32());
    }
}
