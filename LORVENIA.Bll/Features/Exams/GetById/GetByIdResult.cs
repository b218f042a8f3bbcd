/*
 * Reply to GetByIdQuery: one exam's details plus its participants, both settable.
 */
using LORVENIA.Bll.Features.Exams.Models;

namespace LORVENIA.Bll.Features.Exams.GetById
{
    public class GetByIdResult {
        public ExamDto? Exam { get; set; } 
        public List<ParticipantDto>? Participants { get; set; }
    }

}
