namespace LORVENIA.Common.ErrorHandling;

/// <summary>
/// One registered error: a stable key, the public numeric code and the message format.
/// </summary>
public sealed record ErrorDescriptor(string Key, int Code, string MessageFormat);
