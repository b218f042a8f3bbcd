namespace LORVENIA.Common.Exceptions;

/// <summary>
/// ExceptionHandlerMiddleware answers this with 409, like ConflictException.
/// </summary>
public class DeviceDisconnectedException(string message) : BaseCustomException(message);
