/*
 * Request to delete one expert by id; it returns only Unit.
 */
using MediatR;

namespace LORVENIA.Bll.Features.Expert.Delete;

public sealed record DeleteExpertCommand(int ExpertId) : IRequest<Unit>;
