namespace LORVENIA.Common.Exceptions;

/// <summary>
/// ExceptionHandlerMiddleware answers this type with 400, like BadRequestException.
/// </summary>
public class ValidationException(string message) : BaseCustomException(message);
