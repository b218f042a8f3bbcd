namespace LORVENIA.Common.Exceptions;

/// <summary>
/// ExceptionHandlerMiddleware answers this with 403 Forbidden.
/// </summary>
public class ForbiddenException(string message) : BaseCustomException(message);
