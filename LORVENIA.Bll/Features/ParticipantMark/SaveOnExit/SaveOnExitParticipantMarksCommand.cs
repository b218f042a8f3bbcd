/*
 * Asks to bank the elapsed review time of the participant currently in progress.
 */
using MediatR;

namespace LORVENIA.Bll.Features.ParticipantMark.SaveOnExit;

public record SaveOnExitParticipantMarksCommand(long ClosingTime) : IRequest;
