/*
 * Declares a MediatR request that carries an exam id and a participant id and returns no value.
 */
using LORVENIA.Common.Services.Paths;
using LORVENIA.Dal;
using LORVENIA.Dal.Models;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System;

namespace LORVENIA.Bll.Features.Participants.MarkParticipantStart;
public record MarkParticipantStartCommand(Guid ExamId, Guid ParticipantId) : IRequest<Unit>;
