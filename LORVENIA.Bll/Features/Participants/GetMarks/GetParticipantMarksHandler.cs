/*
 * Loads one participant and their marks by id as a read-only query, and throws a not-found error
 * when no row matches. It then builds the full name from the name parts and returns the marks as
 * pairs of criterion name and value, ordered by criterion id.
 */
using LORVENIA.Common.Dal.Entities;
using LORVENIA.Common.Dal.Extensions;
using LORVENIA.Common.ErrorHandling;
using LORVENIA.Common.ErrorHandling.StationsError;
using LORVENIA.Common.Exceptions;
using LORVENIA.Dal;
using LORVENIA.Dal.Models;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace LORVENIA.Bll.Features.Participants.GetMarks;

public sealed class GetParticipantMarksHandler : IRequestHandler<GetParticipantMarksQuery, GetParticipantMarksResult>
{
    private Is9DbContext _db;
    public GetParticipantMarksHandler(Is9DbContext db) => _db = db;

    public async Task<GetParticipantMarksResult> Handle(GetParticipantMarksQuery request, CancellationToken ct)
    {
        // Null name parts become empty strings before BuildFio. The marks are projected inside the
        // same query, so one round trip fetches the participant with all of its marks.
        var participant = await _db.Participants
                      .AsNoTracking()
                      .Where(p => p.Id == request.ParticipantId)
                      .Select(p => new
                      {
                          p.Id,
                          LastName = p.LastName ?? "",
                          FirstName = p.FirstName ?? "",
                          MiddleName = p.MiddleName ?? "",
                          VariantValue = p.Variant != null ? p.Variant.Value : null,
                          Marks = p.Marks.Select(m => new
                          {
                              m.Criteria.Id,
                              m.Criteria.Name,
                              m.Value
                          }).ToList()
                      })
                      .FirstOrDefaultAsync(ct)
                ?? throw ErrorRegistry.Expertise.Participant.NotFound.Throw<NotFoundException>();

        var fullName = StringExtensions.BuildFio(participant.LastName, participant.FirstName, participant.MiddleName);

        // Sorting happens in memory by criterion id. A mark with no value is reported as 0, so
        // callers cannot tell a missing mark from a real zero.
        var marks = participant.Marks
                     .OrderBy(m => m.Id)
                     .Select(m => new ParticipantMarkItem(m.Name, m.Value ?? 0))
                     .ToList();
        return new GetParticipantMarksResult(participant.Id, fullName, participant.VariantValue, marks);
    }
}
