/*
 * Returns one exam's participants as ParticipantDto rows sorted by last name, optionally keeping
 * only those that have streaming slices. The query runs without change tracking because the rows
 * are only read and projected.
 */
using LORVENIA.Bll.Features.Exams.Models;
using LORVENIA.Dal;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace LORVENIA.Bll.Features.Participants.GetByExamId;

public class GetByExamIdHandler(Is9DbContext db)
    : IRequestHandler<GetByExamIdQuery, List<ParticipantDto>>
{
    public async Task<List<ParticipantDto>> Handle(GetByExamIdQuery request, CancellationToken ct)
    {
        var query = db.Participants
            .AsNoTracking()
            .Where(p => p.ExamId == request.ExamId);

        if (request.WithRecordingsOnly)
        {
            // A participant passes this filter with any slice row at all, whether open or closed.
            query = query.Where(p => p.StreamingSlices.Any());
        }

        // Rows are ordered by LastName alone, so participants with the same last name come back in
        // no defined order.
        return await query
            .OrderBy(p => p.LastName)
            .Select(p => new ParticipantDto
            {
                Id = p.Id,
                FirstName = p.FirstName,
                LastName = p.LastName,
                MiddleName = p.MiddleName,
                Class = p.Class,
                RegNumber = p.RegNumber,
                IsOvz = p.IsOvz,
                HasAudio = p.HasAudio
            })
            .ToListAsync(ct);
    }
}
