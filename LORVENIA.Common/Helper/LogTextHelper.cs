namespace LORVENIA.Common.Helper;

public static class LogTextHelper
{
    /// <summary>
    /// Keeps at most maxLines lines and maxChars characters of a tool's output for the log.
    /// </summary>
    public static string TrimLines(string? text, int maxLines, int maxChars)
    {
        if (string.IsNullOrEmpty(text)) return string.Empty;
        var head = string.Join('\n', text.Split('\n').Take(maxLines));
        return head.Length > maxChars ? head[..maxChars] : head;
    }
}
