using LORVENIA.Common.Exceptions;

namespace LORVENIA.Common.ErrorHandling;

public static class ErrorExtensions
{
    /// <summary>
    /// Creates the exception to throw: its message is the formatted text, and Data carries the
    /// PublicCode and InternalCode that ExceptionHandlerMiddleware reports.
    /// </summary>
    public static T Throw<T>(this ErrorDescriptor descriptor, params object?[] args) where T : BaseCustomException
    {
        var message = args.Length == 0 ? descriptor.MessageFormat : string.Format(descriptor.MessageFormat, args);
        var exception = (T)Activator.CreateInstance(typeof(T), message)!;
        exception.Data["PublicCode"] = descriptor.Code;
        exception.Data["InternalCode"] = descriptor.Key;
        return exception;
    }
}
