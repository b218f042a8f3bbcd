/*
 * Skips the expertise stage for one exam by calling the database procedure
 * p_skip_expertize_by_exam through EF Core; the handler returns nothing and does no checks of its
 * own.
 */
using LORVENIA.Dal;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace LORVENIA.Bll.Features.Exam.SkipExpertiseByExamId;

public sealed record SkipExpertiseByExamIdCommand(Guid ExamId) : IRequest;

public sealed class SkipExpertiseByExamIdHandler
    : IRequestHandler<SkipExpertiseByExamIdCommand>
{
    private readonly Is9DbContext _db;
    public SkipExpertiseByExamIdHandler(Is9DbContext db) => _db = db;

    public async Task Handle(SkipExpertiseByExamIdCommand request, CancellationToken cancellationToken)
    {
        // ExecuteSqlInterpolatedAsync sends the interpolated ExamId as a SQL parameter instead of
        // pasting it into the command text.
        await _db.Database.ExecuteSqlInterpolatedAsync($"CALL public.p_skip_expertize_by_exam({request.ExamId});", cancellationToken);
    }
}
