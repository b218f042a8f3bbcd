/*
 * Outcomes of an exam check action; Success is first, so default(ExamCheckActionStatus) means
 * Success.
 */
namespace LORVENIA.Common.Features.Auth.Models
{
    public enum ExamCheckActionStatus
    {
        Success,
        InvalidPassword,
        ValidationError,
        ExamNotFound,
        AlreadyStarted,
        AlreadyCompleted,
        NotStartedYet,
        Failed
    }
}
