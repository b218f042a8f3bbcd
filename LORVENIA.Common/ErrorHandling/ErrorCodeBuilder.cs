namespace LORVENIA.Common.ErrorHandling;

/// <summary>
/// Builds the public code as MMDDSS: module, domain and sequence, two digits each.
/// </summary>
public static class ErrorCodeBuilder
{
    public static int Build(int module, int domain, int sequence) => module * 10000 + domain * 100 + sequence;
}
