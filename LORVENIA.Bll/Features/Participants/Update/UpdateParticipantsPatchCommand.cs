/*
 * MediatR request carrying a list of participant patch items, whose handler answers with an
 * UpdateParticipantsPatchResult.
 */
using LORVENIA.Bll.Features.Participants;
using LORVENIA.Common;
using LORVENIA.Dal;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace LORVENIA.Bll.Features.Participants.Update;

public sealed record UpdateParticipantsPatchCommand(
    IReadOnlyList<UpdateParticipantPatchItem> Items
) : IRequest<UpdateParticipantsPatchResult>;
