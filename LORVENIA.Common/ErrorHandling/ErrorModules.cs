/*
 * Module numbers that each ErrorRegistry section passes first to ErrorCodeBuilder.Build.
 */
namespace LORVENIA.Common.ErrorHandling;

public static class ErrorModules
{
    public const int Expertise = 10;
    public const int Management = 20;
    public const int Recording = 30;

    public const int Common = 90;
}
