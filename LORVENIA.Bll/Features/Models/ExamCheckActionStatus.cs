namespace LORVENIA.Bll.Features.Models;

/// <summary>
/// Статус проверки теста, возвращаемый командами начала/завершения теста.
/// </summary>
public enum ExamCheckActionStatus {
    Success,
    InvalidPassword,
    ValidationError,
    ExamNotFound,
    AlreadyStarted,
    AlreadyCompleted,
    NotStartedYet,
    /// <summary>
    /// Failed is the fallback when no more specific status applies.
    /// </summary>
    Failed
}
