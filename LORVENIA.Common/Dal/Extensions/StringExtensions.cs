/*
 * Helpers that reduce a device name to a restricted character set and join name parts with spaces.
 */
namespace LORVENIA.Common.Dal.Extensions;

using System.Text;
using System.Linq;

public static class StringExtensions
{
    public static string Sanitize(string deviceName)
    {
        if (string.IsNullOrEmpty(deviceName))
            return "dev";

        var sb = new StringBuilder(deviceName.Length);
        
        foreach (var c in deviceName)
        {
            // Letters and digits are kept, whitespace becomes '_', and '-', '_' and '.' are kept
            // while other characters are dropped, so "Mic #1" gives "Mic_1" and "###" gives "dev".
            if (char.IsLetterOrDigit(c))
                sb.Append(c);
            else if (char.IsWhiteSpace(c))
                sb.Append('_');
            else if (c == '-' || c == '_' || c == '.')
                sb.Append(c);
        }

        return sb.Length > 0 ? sb.ToString() : "dev";
    }
    
    public static string BuildFio(this string surname, string name, string middleName)
    {
        // Null or blank parts are skipped, so ("A", "", "C") gives "A C".
        return string.Join(" ", new[] { surname, name, middleName }.Where(s => !string.IsNullOrWhiteSpace(s)));
    }
}
