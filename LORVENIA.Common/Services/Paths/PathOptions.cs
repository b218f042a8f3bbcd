/*
 * Sets the application name under which DefaultPathService roots its paths, "lorvenia.app" by
 * default.
 */
namespace LORVENIA.Common.Services.Paths;

public sealed class PathOptions
{

    public string ApplicationName { get; set; } = "lorvenia.app";

}
