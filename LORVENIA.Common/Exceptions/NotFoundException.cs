namespace LORVENIA.Common.Exceptions;

/// <summary>
/// ExceptionHandlerMiddleware answers this with 404 Not Found.
/// </summary>
public class NotFoundException(string message) : BaseCustomException(message);
