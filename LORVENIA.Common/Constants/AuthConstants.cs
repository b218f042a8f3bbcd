/*
 * Fixed authentication strings: the cookie name and the default username and password.
 */
namespace LORVENIA.Common.Constants
{
    public static class AuthConstants
    {
        public const string Cookie = "IS9Cookie";
        public const string DefaultUsername = "admin";
        public const string DefaultPassword = "123456";
    }
}
