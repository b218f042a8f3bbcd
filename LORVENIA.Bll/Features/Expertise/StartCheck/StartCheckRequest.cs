/*
 * MediatR request with no response value, carrying only a participant's id.
 */
using MediatR;
namespace LORVENIA.Bll.Features.Expertise.StartCheck;
public record StartCheckRequest(Guid ParticipantId) : IRequest;
