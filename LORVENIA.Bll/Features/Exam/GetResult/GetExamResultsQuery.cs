using MediatR;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using LORVENIA.Dal;

namespace LORVENIA.Bll.Features.Exam.GetResult;

/// <summary>
/// Возвращает список экспертов и их участников для экзамена по ExamId.
/// </summary>
/// <param name="ExamId">Идентификатор экзамена</param>
public sealed record GetExamResultsQuery(Guid ExamId)
    : IRequest<IReadOnlyList<GetExamResultsRow>>;
