/*
 * Returns audio answer details for a set of participant ids in one read-only query. Each item
 * holds the full name built from its parts, the class and auditorium with nulls replaced by empty
 * strings, the answer start, finish, length and export times, and the audio flag.
 */
using LORVENIA.Bll.Features.Models;
using LORVENIA.Bll.Features.Participants.GetParticipantsAudioInfo;
using LORVENIA.Common.Dal.Entities;
using LORVENIA.Common.Dal.Extensions;
using LORVENIA.Dal;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace LORVENIA.Bll.Features.Participants.GetParticipantAnswerInfo;

public sealed class GetParticipantsAudioInfoHandler : IRequestHandler<GetParticipantsAudioInfoQuery, IReadOnlyList<ParticipantAudioInfoDto>>
{
    private Is9DbContext _db;
    public GetParticipantsAudioInfoHandler(Is9DbContext db) => _db = db;

    public async Task<IReadOnlyList<ParticipantAudioInfoDto>> Handle(GetParticipantsAudioInfoQuery request, CancellationToken ct)
    {
        // A null or empty id list returns an empty array at once, without querying the database.
        if (request.ParticipantIds == null || request.ParticipantIds.Count == 0)
            return Array.Empty<ParticipantAudioInfoDto>();

        // Duplicate ids are removed before the Contains filter. Ids with no matching participant
        // are simply absent from the result, and the rows come back in whatever order the database
        // returns.
        var ids = request.ParticipantIds.Distinct().ToArray();

        return await _db.Participants
                    .AsNoTracking()
                    .Where(p => ids.Contains(p.Id))
                    .Select(p => new ParticipantAudioInfoDto
                    {
                        Id = p.Id,
                        GlobalId = p.GlobalId,
                        FullName = StringExtensions.BuildFio(p.LastName, p.FirstName, p.MiddleName),
                        Class = p.Class ?? string.Empty,
                        Auditory = p.Auditory ?? string.Empty,

                        StartedAt = p.AnswerStartedAt,
                        FinishedAt = p.AnswerFinishedAt,
                        AnswerLength = p.AnswerLength,
                        ExportedAt = p.AnswerExportedAt,

                        HasAudio = p.HasAudio
                    })
                    .ToListAsync(ct);
    }
}
