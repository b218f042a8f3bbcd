/*
 * Builds the application's on-disk layout under the roaming ApplicationData folder, rooted at
 * "<ApplicationName>/Application", with the name taken from the configured PathOptions. Each
 * folder getter composes its path from AppRoot and calls Directory.CreateDirectory before
 * returning, so callers can write into the result at once. Repeated calls are harmless because
 * CreateDirectory does nothing for an existing folder. Exam paths nest under "exams/<examId>", and
 * the temporary import folder sits inside that exam's audio folder.
 */
using System;
using System.IO;
using Microsoft.Extensions.Options;
using LORVENIA.Common.Services.Paths;

namespace LORVENIA.Common.Services.Paths;

public sealed class DefaultPathService : IPathService
{
    private readonly PathOptions _opt;

    public DefaultPathService(IOptions<PathOptions> options)
    {
        _opt = options.Value;
    }

    public string ApplicationName => _opt.ApplicationName;

    private string AppRoot()
    {
        // The roaming ApplicationData folder, e.g. %APPDATA%\lorvenia.app\Application on Windows.
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        var path = Path.Combine(appData, _opt.ApplicationName, "Application");
        Directory.CreateDirectory(path);
        return path;
    }

    public string GetDbFolder()
    {
        // The database folder is created, but GetDbPath never creates the file itself.
        var folder = Path.Combine(AppRoot(), "DataBase");
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>
    /// For version "2", this gives "lorvenia.app-2.db". It only builds the name and creates no
    /// folder.
    /// </summary>
    public string GetDbName(string version)
    {
        return _opt.ApplicationName + "-" + version + ".db";
    }

    public string GetDbPath(string version)
    {
        return Path.Combine(GetDbFolder(), GetDbName(version));
    }

    public string GetExamAudioFolder(Guid examId)
    {
        // A Guid formats with hyphens, giving for example
        // "exams/3f2504e0-4f89-11d3-9a0c-0305e82c3301/audio".
        var folder = Path.Combine(AppRoot(), "exams", examId.ToString(), "audio");
        Directory.CreateDirectory(folder);
        return folder;
    }

    public string GetExamFolder(Guid examId)
    {
        var folder = Path.Combine(AppRoot(), "exams", examId.ToString());
        Directory.CreateDirectory(folder);
        return folder;
    }

    public string GetApplicationFolder(string subfolder = "Password")
    {
        // A null, empty or whitespace subfolder returns the root itself. The default "Password" is
        // the folder PasswordService asks for.
        var folder = string.IsNullOrWhiteSpace(subfolder) ? AppRoot() : Path.Combine(AppRoot(), subfolder);
        Directory.CreateDirectory(folder);
        return folder;
    }

    public string GetUploadFolder()
    {
        var folder = Path.Combine(AppRoot(), "uploads");
        Directory.CreateDirectory(folder);
        return folder;
    }

    public string GetDownloadFolder()
    {
        var folder = Path.Combine(AppRoot(), "downloads");
        Directory.CreateDirectory(folder);
        return folder;
    }

    public string GetExpertisePackageFolder(Guid packageId)
    {
        var folder = Path.Combine(AppRoot(), "expertisePackages", packageId.ToString());
        Directory.CreateDirectory(folder);
        return folder;
    }

    public string GetTechPreparationFolder(Guid examId)
    {
        var folder = Path.Combine(AppRoot(), "exams", examId.ToString(), "techPreparations");
        Directory.CreateDirectory(folder);
        return folder;
    }

    public string GetTempExamImportFolder(Guid examId)
    {
        // "_temp" lives inside the audio folder, so anything listing that folder will also see
        // this subfolder.
        var folder = Path.Combine(GetExamAudioFolder(examId), "_temp");
        Directory.CreateDirectory(folder);
        return folder;
    }

    public string GetTempExamImportManifestPath(Guid examId)
    {
        // Calling this creates the temp folder but not the manifest file.
        return Path.Combine(GetTempExamImportFolder(examId), "manifest.json");
    }

    public string GetLogsFolder()
    {
        var folder = Path.Combine(AppRoot(), "logs");
        Directory.CreateDirectory(folder);
        return folder;
    }
}
