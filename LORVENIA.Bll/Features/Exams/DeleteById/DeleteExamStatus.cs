/*
 * Outcomes returned by the exam deletion handler.
 */
namespace LORVENIA.Bll.Features.Exams.DeleteById;

public enum DeleteExamStatus
{
    Success,
    InvalidPassword,
    ExamNotFound,
    Error
}
