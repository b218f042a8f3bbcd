/*
 * Both properties stay null when no exam is started and still unended; otherwise both are set.
 */
using LORVENIA.Bll.Features.Exams.Models;

namespace LORVENIA.Bll.Features.Exams.GetUnfinished
{
    public class GetUnifinishedExamResult
    {
        public Guid? ExamId { get; set; }
        public ExamCheckActionStatus? Status { get; set; }
    }
}
