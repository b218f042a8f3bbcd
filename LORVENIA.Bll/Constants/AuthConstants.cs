/*
 * Shared authentication constants: a cookie name and default login credentials.
 */
namespace LORVENIA.Bll.Constants;

public static class AuthConstants
{
    public const string Cookie = "IS9Cookie";
    public const string DefaultUsername = "admin";
    public const string DefaultPassword = "123456";
}
