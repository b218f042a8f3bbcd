namespace LORVENIA.Common.Exceptions;

/// <summary>
/// ExceptionHandlerMiddleware answers this with 400 Bad Request.
/// </summary>
public class BadRequestException(string message) : BaseCustomException(message);
