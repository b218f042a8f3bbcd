/*
 * Outcome of an exam deletion: a status and an optional message. Success leaves Message null.
 */
namespace LORVENIA.Bll.Features.Exams.DeleteById;

public class DeleteExamByIdResult
{
    public DeleteExamStatus Status { get; set; }
    public string? Message { get; set; }

    public static DeleteExamByIdResult Success() =>
        new() { Status = DeleteExamStatus.Success };

    public static DeleteExamByIdResult Fail(DeleteExamStatus status, string? message = null) =>
        new() { Status = status, Message = message };
}
