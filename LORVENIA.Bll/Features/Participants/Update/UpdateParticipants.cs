using LORVENIA.Common.ErrorHandling.StationsError;
using LORVENIA.Common.Exceptions;
using MediatR;
using LORVENIA.Dal;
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
        private LORVENIA.Dal.Is9DbContext _db;
        private Microsoft.Extensions.Logging.ILogger<UpdateParticipantsPatchHandler> _logger;

        public UpdateParticipantsPatchHandler(
            LORVENIA.Dal.Is9DbContext db,
            Microsoft.Extensions.Logging.ILogger<UpdateParticipantsPatchHandler> logger)
        {
            _db = db;
            _logger = logger;
        }

        public async System.Threading.Tasks.Task<UpdateParticipantsPatchResult> Handle(
            UpdateParticipantsPatchCommand request,
            System.Threading.CancellationToken ct)
        {
            // Null and empty lists are rejected the same way, before any database access.
            if (request.Items is null || request.Items.Count == 0)
            {
                _logger.LogWarning("Список изменений пуст.");
                throw LORVENIA.Common.ErrorHandling.ErrorExtensions.Throw<LORVENIA.Common.Exceptions.ValidationException>(
                    ErrorRegistry.Common.System.ValidationError,
                    ["Список изменений пуст."]);
            }

            // Duplicate participant ids are collapsed so the query asks for each row once; the
            // edits themselves are not deduplicated.
            var ids = request.Items.Select(i => i.ParticipantId)
                                   .Distinct().ToArray();

            var data = await _db.Participants
                                 .Where(p => ids.Contains(p.Id))
                                 .ToListAsync(ct);

            var map = data.ToDictionary(p => p.Id);

            // Items are applied in list order, so when one participant appears twice the last item
            // wins. Ids with no matching row are skipped silently.
            foreach (var kv in request.Items)
            {
                if(map.TryGetValue(kv.ParticipantId, out LORVENIA.Dal.Models.Participant? p))
                {
                    // Every field is overwritten, including with null, so an omitted Auditory or
                    // Status clears the stored value.
                    p.IsOvz = kv.IsOvz;
                    p.Class = kv.Class;
                    p.Auditory = kv.Auditory?.ToString();
                    // The int is cast to the enum without a range check.
                    p.Status = kv.Status.HasValue
                        ? (LORVENIA.Dal.Enums.ParticipantStatus?)kv.Status.Value
                        : null;
                }
            }

            // All changes are saved in one call; nothing is written if an earlier step throws.
            await _db.SaveChangesAsync(ct);   // <-- commit

            return new();
        }
    }
}
