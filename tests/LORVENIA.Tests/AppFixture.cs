/*
 * Test host shared by the "app" collection. Setting the environment before the factory is created
 * points the app's data folder into the temporary folder. DbAsync opens a new scope per call, so
 * every call gets a fresh context. AddPackageAsync saves a whole package graph in one SaveChanges,
 * reading the criteria that startup seeding put in place.
 */
using LORVENIA.Common.Services.Paths;
using LORVENIA.Dal;
using LORVENIA.Dal.Models;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace LORVENIA.Tests;

/// <summary>
/// Hosts the program once for all tests, with its ApplicationData folder in a temporary folder.
/// </summary>
public sealed class AppFixture : IDisposable
{
    /// <summary>
    /// The "N" format gives 32 hex digits with no dashes, so each fixture gets its own folder name.
    /// </summary>
    public string DataRoot { get; } = Path.Combine(Path.GetTempPath(), "lorvenia-tests-" + Guid.NewGuid().ToString("N"));
    public WebApplicationFactory<Program> Factory { get; }
    public HttpClient Client { get; }

    public AppFixture()
    {
        Directory.CreateDirectory(DataRoot);
        // On Linux and macOS, .NET derives ApplicationData from XDG_CONFIG_HOME. The variable must
        // be set before the host starts, or the app keeps its real data folder.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", DataRoot);
        Factory = new WebApplicationFactory<Program>();
        // CreateClient starts the host, which runs the migrations and seeding, so the criteria
        // exist before any test adds a package.
        Client = Factory.CreateClient();
    }

    public IPathService Paths => Factory.Services.GetRequiredService<IPathService>();

    /// <summary>
    /// The scope is disposed after the action completes, so returned entities are no longer tracked
    /// by a live context.
    /// </summary>
    public async Task<T> DbAsync<T>(Func<Is9DbContext, Task<T>> action)
    {
        using var scope = Factory.Services.CreateScope();
        return await action(scope.ServiceProvider.GetRequiredService<Is9DbContext>());
    }

    /// <summary>
    /// Adds a package as an upload would: expert, exam with one variant, participants with empty
    /// marks for every criterion.
    /// </summary>
    public Task<ExpertisePackage> AddPackageAsync(int participants = 2) => DbAsync(async db =>
    {
        // If no criteria exist, participants get no mark rows.
        var criteria = await db.Criterias.OrderBy(c => c.Id).ToListAsync();
        // Each call creates a new Expert row, which keeps the unique one-package-per-expert index
        // satisfied.
        var package = new ExpertisePackage
        {
            Id = Guid.NewGuid(),
            IssueDate = DateTime.UtcNow,
            Expert = new Expert { ExternalId = Random.Shared.Next(), FirstName = "Анна", LastName = "Смирнова" },
            Exam = new Exam
            {
                ExternalId = Guid.NewGuid(),
                ExamDate = new DateTime(2026, 2, 11),
                Region = "77", Ppe = "101", Msu = "1", SubjectCode = "1", SubjectName = "Русский язык",
                Variants = [new ExamVariant { Value = "101" }],
                Participants = [.. Enumerable.Range(0, participants).Select(i => new Participant
                {
                    Id = Guid.NewGuid(),
                    GlobalId = Guid.NewGuid(),
                    LastName = "Иванов" + (char)('А' + participants - i),
                    FirstName = "Пётр",
                    MiddleName = "Ильич",
                    Class = "9А",
                    Auditory = "12",
                    RegNumber = "R" + i,
                    Marks = [.. criteria.Select(c => new ParticipantMark { Id = Guid.NewGuid(), CriteriaId = c.Id })]
                })]
            }
        };
        // Adding the root is enough to insert the expert, exam, variant, participants and marks.
        db.ExpertisePackages.Add(package);
        await db.SaveChangesAsync();
        return package;
    });

    public void Dispose()
    {
        Client.Dispose();
        Factory.Dispose();
        // Delete failures are ignored, so a locked file leaves the folder behind without failing
        // the run.
        try { Directory.Delete(DataRoot, true); } catch { }
    }
}

/// <summary>
/// xUnit gives every test class in the "app" collection the same AppFixture instance.
/// </summary>
[CollectionDefinition("app")]
public class AppCollection : ICollectionFixture<AppFixture>;
