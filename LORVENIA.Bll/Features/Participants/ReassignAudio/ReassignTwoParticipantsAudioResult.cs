/*
 * Immutable record returned per exam with assigned and cleared counts, ids of participants missing
 * a source, and final audio states.
 */
using LORVENIA.Common;
using LORVENIA.Dal;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace LORVENIA.Bll.Features.Participants.ReassignAudio;

public sealed record ReassignTwoParticipantsAudioResult(
    Guid ExamId,
    int AssignedCount,
    int ClearedCount,
    IReadOnlyList<Guid> MissingSourceParticipants,
    IReadOnlyList<ParticipantHasAudioState> FinalStates
);
