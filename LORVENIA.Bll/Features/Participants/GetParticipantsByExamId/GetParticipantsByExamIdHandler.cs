/*
 * Lists every participant of one exam as read-only data transfer objects, sorted by last name.
 * Each object copies the ids, name parts, class, auditorium number, IsOvz, audio flags and status.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using LORVENIA.Bll.Features.Models;
using LORVENIA.Dal;

namespace LORVENIA.Bll.Features.Participants.GetParticipantsByExamId;

public class GetParticipantsByExamIdHandler : IRequestHandler<GetParticipantsByExamIdQuery, List<ParticipantDto>>
{
    private Is9DbContext _db;


    public GetParticipantsByExamIdHandler(Is9DbContext db)
    {
            _db = db;
    }


    public async Task<List<ParticipantDto>> Handle(GetParticipantsByExamIdQuery request, CancellationToken cancellationToken)
    {
        // Name parts pass through unchanged, nulls included, unlike the other participant queries
        // here. Status becomes a nullable int, so callers get a number rather than the entity's
        // own type. Participants who share a last name have no further sort key, so their relative
        // order is not fixed. An exam with no participants gives an empty list.
        return await _db.Participants.AsNoTracking()
                               .Where(p => p.ExamId == request.ExamId)
                               .OrderBy(p => p.LastName)
                               .Select(p => new ParticipantDto
                                               {
                                                   Id = p.Id,
                                                   GlobalId = p.GlobalId,
                                                   FirstName = p.FirstName,
                                                   LastName = p.LastName,
                                                   MiddleName = p.MiddleName,
                                                   Class = p.Class,
                                                   IsOvz = p.IsOvz,
                                                   AuditoriumNumber = p.Auditory,
                                                   HasAudio = p.HasAudio,
                                                   Status = (int?)p.Status,
                                                   IsAudioReplaced = p.IsAudioReplaced
                                               })
                               .ToListAsync(cancellationToken);
    }
}
