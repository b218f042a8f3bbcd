using LORVENIA.Common.ErrorHandling;
using LORVENIA.Common.Exceptions;
using LORVENIA.Dal.Models;
using Microsoft.EntityFrameworkCore;

namespace LORVENIA.Bll.Features.TechPreparation;

/// <summary>
/// Adds a tech preparation check, finished now, to the exam.
/// </summary>
public sealed class SaveTechPreparationHandler(Is9DbContext db) : IRequestHandler<SaveTechPreparationCommand>
{
    /// <summary>
    /// An unknown exam throws NotFound and nothing is saved. Each call adds a new row, so earlier
    /// checks are kept. FinishedAt is local time.
    /// </summary>
    public async Task Handle(SaveTechPreparationCommand request, CancellationToken ct)
    {
        if (!await db.Exams.AnyAsync(e => e.Id == request.ExamId, ct))
            throw StationsError.ErrorRegistry.Recording.Exam.NotFound.Throw<NotFoundException>();

        db.Add(new TechPreparationCheck
        {
            Id = Guid.NewGuid(),
            ExamId = request.ExamId,
            InputDeviceName = request.InputDeviceName,
            OutputDeviceName = request.OutputDeviceName,
            FinishedAt = DateTime.Now
        });
        await db.SaveChangesAsync(ct);
    }
}
