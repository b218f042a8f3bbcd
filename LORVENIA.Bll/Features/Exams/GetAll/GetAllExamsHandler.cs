/*
 * Lists every exam, newest exam date first, as read-only ExamDto rows built in one database query.
 * Each row's works count is the number of its participants that have audio.
 */
using LORVENIA.Bll.Features.Exams.Models;
using LORVENIA.Dal;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace LORVENIA.Bll.Features.Exams.GetAll
{
    public class GetAllExamsHandler(Is9DbContext db) : IRequestHandler<GetAllExamsQuery, List<ExamDto>>
    {
        private Is9DbContext _db = db;
        public async Task<List<ExamDto>> Handle(GetAllExamsQuery request, CancellationToken cancellationToken)
        {

            // The Select runs in the database. Casting FinishedAt to DateTime? makes
            // FirstOrDefault return null, not DateTime.MinValue, for an exam without checks.
            // Otherwise LastTechPreparationDateTime is the latest FinishedAt among the exam's
            // checks. AsNoTracking keeps the rows out of the change tracker.
            var items = await _db.Exams
                .AsNoTracking()
                .Include(e => e.Checks)
                .Include(e => e.Participants)
                .OrderByDescending(x => x.ExamDate)
                .Select(e => new ExamDto()
                {
                    Id = e.Id,
                    Ppe = e.Ppe,
                    AuditoriumNumber = e.AuditoriumNumber,
                    ExamDate = e.ExamDate,
                    StartDateTime = e.StartDateTime,
                    EndDateTime = e.EndDateTime,
                    LastTechPreparationDateTime = e.Checks.OrderByDescending(c => c.FinishedAt).Select(c => (DateTime?)c.FinishedAt).FirstOrDefault(),
                    SchoolName = e.SchoolName,
                    WorksCount = e.Participants.Count(p => p.HasAudio),
                    IsStreamRecordingConverted = e.IsStreamRecordingConverted,
                })
                .ToListAsync(cancellationToken);

            return items;
        }
    }
}
