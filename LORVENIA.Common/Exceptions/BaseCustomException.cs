namespace LORVENIA.Common.Exceptions;

/// <summary>
/// Base of the exceptions that ExceptionHandlerMiddleware maps to a status code.
/// </summary>
public abstract class BaseCustomException(string message) : Exception(message);
