/*
 * Computes the same application root and logs folder as DefaultPathService, but as static methods
 * that take the application name as an argument, so they need neither options nor a service
 * instance. Each folder is created before it is returned.
 */
using System;
using System.IO;

namespace LORVENIA.Common.Services.Paths;

public static class PathHelpers
{
    public static string GetAppRoot(string applicationName)
    {
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        var path = Path.Combine(appData, applicationName, "Application");
        Directory.CreateDirectory(path);
        return path;
    }

    public static string GetLogsFolder(string applicationName)
    {
        var folder = Path.Combine(GetAppRoot(applicationName), "logs");
        Directory.CreateDirectory(folder);
        return folder;
    }

    public static string GetLogFilePath(string applicationName)
    {
        var folder = GetLogsFolder(applicationName);
        // The trailing "-" before ".log" leaves a spot for a suffix added by the logging sink,
        // e.g. "lorvenia.app-.log".
        return Path.Combine(folder, applicationName + "-.log");
    }
}
