namespace LORVENIA.Common.Exceptions;

/// <summary>
/// ExceptionHandlerMiddleware answers this with 409 Conflict.
/// </summary>
public class ConflictException(string message) : BaseCustomException(message);
