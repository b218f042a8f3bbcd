/*
 * Loads one exam together with its participants and checks in a single untracked query, then maps
 * it to GetByIdResult. The audio device names come from the check with the latest FinishedAt. With
 * no checks, both names are empty strings. An unknown id throws instead of returning an empty
 * result.
 */
using LORVENIA.Bll.Features.Exams.Models;
using LORVENIA.Dal;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace LORVENIA.Bll.Features.Exams.GetById
{
    public class GetExamByIdHandler(Is9DbContext db) : IRequestHandler<GetByIdQuery, GetByIdResult>
    {
        private Is9DbContext _db = db;
        public async Task<GetByIdResult> Handle(GetByIdQuery request, CancellationToken cancellationToken)
        {

            var item = await _db.Exams
                .AsNoTracking()
                .Include(e => e.Participants)
                .Include(e => e.Checks)
                .FirstOrDefaultAsync(e => e.Id == request.ExamId, cancellationToken);

            // Callers never get a GetByIdResult with a null Exam from this path; an unknown id
            // surfaces as InvalidOperationException.
            if (item == null)
            {
                throw new InvalidOperationException("Дата ИС-9 не найдена.");
            }

            // Sorts the already loaded Checks in memory. When several checks share the latest
            // FinishedAt, load order decides which one supplies the device names.
            var lastCheck = item.Checks.OrderByDescending(c => c.FinishedAt).FirstOrDefault();

            // This ExamDto fills only identity, place and audio device fields. Start, end and
            // counts stay at their defaults.
            return new GetByIdResult
            {
                Exam = new ExamDto()
                {
                    Id = item.Id,
                    ExamDate = item.ExamDate,
                    Ppe = item.Ppe,
                    InputAudioName = lastCheck?.InputDeviceName ?? string.Empty,
                    OutputAudioName = lastCheck?.OutputDeviceName ?? string.Empty,
                    AuditoriumNumber = item.AuditoriumNumber,
                    SchoolName = item.SchoolName,
                },
                Participants = item.Participants
                    .Select(p => new ParticipantDto()
                    {
                        Id = p.Id,
                        FirstName = p.FirstName,
                        LastName = p.LastName,
                        MiddleName = p.MiddleName,
                        Class = p.Class,
                        RegNumber = p.RegNumber,
                        IsOvz = p.IsOvz,
                        HasAudio = p.HasAudio,
                    })
                    .ToList()
            };
        }
    }
}
