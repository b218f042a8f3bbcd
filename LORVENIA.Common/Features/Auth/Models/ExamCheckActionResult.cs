/*
 * Status plus optional message for an exam check action; Success sets only the status, while Error
 * takes any status and an optional message.
 */
namespace LORVENIA.Common.Features.Auth.Models
{
    public class ExamCheckActionResult
    {
        public ExamCheckActionStatus Status { get; init; }
        public string? Message { get; init; }

        public static ExamCheckActionResult Success() => new ExamCheckActionResult { Status = ExamCheckActionStatus.Success };
        public static ExamCheckActionResult Error(ExamCheckActionStatus status, string? message = null)
            => new ExamCheckActionResult { Status = status, Message = message };
    }
}
