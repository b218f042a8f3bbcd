using LORVENIA.Bll.Features.Exams.Models;
using MediatR;

namespace LORVENIA.Bll.Features.Participants.GetByExamId;

/// <summary>
/// Query to get all participants for an exam
/// </summary>
public record GetByExamIdQuery(Guid ExamId, bool WithRecordingsOnly = false) : IRequest<List<ParticipantDto>>;
