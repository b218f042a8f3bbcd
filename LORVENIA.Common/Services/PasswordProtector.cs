using System.Security.Cryptography;
using System.Text;

namespace LORVENIA.Common.Services;

public static class PasswordProtector
{
    /// <summary>
    /// Derives the archive password from a constant: the SHA-256 of its UTF-8 bytes as hex, so
    /// both sides of a package get the same password from the same constant.
    /// </summary>
    public static string Encrypt(string value) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)));
}
