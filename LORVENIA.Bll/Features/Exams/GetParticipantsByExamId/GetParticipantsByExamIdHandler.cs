/*
 * Returns one exam's participants, sorted by last name, as ParticipantDto rows projected in the
 * database without change tracking. An unknown exam id, or an exam with no participants, yields an
 * empty list rather than an error.
 */
using LORVENIA.Bll.Features.Exams.Models;
using LORVENIA.Dal;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace LORVENIA.Bll.Features.Exams.GetParticipantsByExamId
{
    public class GetParticipantsByExamIdHandler(Is9DbContext db) : IRequestHandler<GetParticipantsByExamIdQuery, List<ParticipantDto>>
    {
        private Is9DbContext _db = db;
        public async Task<List<ParticipantDto>> Handle(GetParticipantsByExamIdQuery request, CancellationToken cancellationToken)
        {

            // Sorting only by LastName leaves participants who share a surname in no guaranteed
            // order.
            var participants = await _db.Participants
                .AsNoTracking()
                .Where(p => p.ExamId == request.ExamId)
                .OrderBy(p => p.LastName)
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
                .ToListAsync(cancellationToken);

            return participants;
        }
    }
}
