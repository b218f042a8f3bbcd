/*
 * Marks a participant's check as started by looking the participant up by Id, setting the work
 * status to InProgress and stamping CheckStarted with the current UTC time, then saving. Custom
 * exceptions are rethrown unchanged, and any other failure is logged and turned into a generic
 * conflict error.
 */
using LORVENIA.Common.ErrorHandling;
using LORVENIA.Common.ErrorHandling.StationsError;
using LORVENIA.Common.Exceptions;
using LORVENIA.Dal;
using LORVENIA.Dal.Enums;
using MediatR;
using Microsoft.Extensions.Logging;

namespace LORVENIA.Bll.Features.Expertise.StartCheck;

public class StartCheckHandler: IRequestHandler<StartCheckRequest>
{
    private Is9DbContext _context;
    private ILogger<StartCheckHandler> _logger;

    public StartCheckHandler(Is9DbContext context, ILogger<StartCheckHandler> logger)
    {
        _context = context;
        _logger = logger;
    }
    
    /// <summary>
    /// The current status is not checked, so a repeated call sets InProgress again and moves
    /// CheckStarted forward to the new time.
    /// </summary>
    public async Task Handle(StartCheckRequest request, CancellationToken cancellationToken)
    {
        try
        {
            var participant = _context.Participants
                .FirstOrDefault(x => x.Id == request.ParticipantId);

            if (participant == null)
            {
                _logger.LogWarning("Участник с идентификатором {ParticipantId} не найден", request.ParticipantId);
                // This NotFoundException derives from the custom base type, so the
                // BaseCustomException catch below rethrows it untouched.
                throw ErrorRegistry.Expertise.Participant.NotFound.Throw<NotFoundException>();
            }

            participant.WorkStatus = ParticipantWorkStatus.InProgress;
            participant.CheckStarted = DateTime.UtcNow;
            await _context.SaveChangesAsync(cancellationToken);
        }
        catch (BaseCustomException)
        {
            throw;
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Не удалось начать проверку для участника с идентификатором {ParticipantId}",
                request.ParticipantId);
            // Save failures and any other non-custom exceptions reach the caller only as
            // UnexpectedError; the original exception is kept only in the log.
            throw ErrorRegistry.Common.System.UnexpectedError.Throw<ConflictException>(
                $"Не удалось начать проверку для участника с идентификатором {request.ParticipantId}");
        }
    }
}
