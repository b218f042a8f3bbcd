/*
 * Applies a batch of field edits to participants. It rejects a null or empty list, loads all
 * referenced participants in one query, and overwrites their fields on the tracked entities. It
 * then writes everything with one SaveChangesAsync call. Items whose participant isn't found are
 * skipped without error.
 */
using LORVENIA.Common.ErrorHandling;
using LORVENIA.Common.ErrorHandling.StationsError;
using LORVENIA.Common.Exceptions;
using MediatR;
using LORVENIA.Dal;
using LORVENIA.Dal.Enums;
using LORVENIA.Dal.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System.Linq;
using System.Threading.Tasks;

namespace LORVENIA.Bll.Features.Participants.Update
{
    public sealed record UpdateParticipantsPatchResult;

    public sealed class UpdateParticipantsPatchHandler
        : IRequestHandler<UpdateParticipantsPatchCommand, UpdateParticipantsPatchResult>
    {
        private Is9DbContext _db;
        private ILogger<UpdateParticipantsPatchHandler> _logger;

        public UpdateParticipantsPatchHandler(
            Is9DbContext db,
            ILogger<UpdateParticipantsPatchHandler> logger)
        {
            _db = db;
            _logger = logger;
        }

        public async Task<UpdateParticipantsPatchResult> Handle(
            UpdateParticipantsPatchCommand request,
            CancellationToken ct)
        {
            if (request.Items is null || request.Items.Count == 0)
            {
                _logger.LogWarning("Список изменений пуст.");
                throw ErrorExtensions.Throw<ValidationException>(
                    ErrorRegistry.Common.System.ValidationError,
                    ["Список изменений пуст."]);
            }

            // Distinct only shortens the query's id list; the loop still applies every item in
            // order, so for a repeated participant the last item's values win.
            var ids = request.Items.Select(i => i.ParticipantId)
                                   .Distinct().ToArray();

            var data = await _db.Participants
                                 .Where(p => ids.Contains(p.Id))
                                 .ToListAsync(ct);

            var map = data.ToDictionary(p => p.Id);

            foreach (var item in request.Items)
            {
                if(map.TryGetValue(item.ParticipantId, out Participant? p))
                {
                    p.IsOvz = item.IsOvz;
                    p.Class = item.Class;
                    // A null Auditory or Status clears the stored value rather than keeping it; an
                    // Auditory of 12 is stored as "12".
                    p.Auditory = item.Auditory?.ToString();
                    p.Status = item.Status.HasValue
                        ? (ParticipantStatus?)item.Status.Value
                        : null;
                }
            }

            // Changes are only written here, so an exception or cancellation before this line
            // leaves the database untouched.
            await _db.SaveChangesAsync(ct);   // <-- commit

            return new();
        }
    }
}
