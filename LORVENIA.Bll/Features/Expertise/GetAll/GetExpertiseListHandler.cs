/*
 * Answers GetExpertiseListQuery by loading packages through the repository and flattening each
 * into an ExpertiseListItemDto. The package's Exam and Expert are read directly, so the repository
 * must return them loaded and non-null.
 */
using LORVENIA.Bll.Features.Expertise.GetAll.Models;
using LORVENIA.Dal.Repositories.Interfaces;
using MediatR;
using Microsoft.Extensions.Logging;

namespace LORVENIA.Bll.Features.Expertise.GetAll;

public class GetExpertiseListHandler(IExpertisePackageRepository repository, ILogger<GetExpertiseListHandler> logger)
    : IRequestHandler<GetExpertiseListQuery, List<ExpertiseListItemDto>>
{
    /// <summary>
    /// If the repository fails, the error is logged and thrown on, so callers can tell a failure
    /// from having no packages.
    /// </summary>
    public async Task<List<ExpertiseListItemDto>> Handle(GetExpertiseListQuery request, CancellationToken cancellationToken)
    {
        // Declared outside the try so the mapping below can use it; the empty start value is
        // always replaced or the method throws.
        var packages = new List<Dal.Models.ExpertisePackage>();
        try
        {
            packages = await repository.GetAllForExpertiseSelectionAsync(cancellationToken);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Не удалось получить список экспертиз.");
            throw;
        }

        // ExamDate becomes fixed text as day.month.four-digit-year, using the current culture's
        // digits; the time part is dropped.
        return packages.Select(p => new ExpertiseListItemDto
            {
            ExpertisePackageId = p.Id,
            Ppe = p.Exam.Ppe,
            ExamDate = p.Exam.ExamDate.ToString("dd.MM.yyyy"),
            ExpertFirstName = p.Expert.FirstName,
            ExpertMiddleName = p.Expert.MiddleName,
            ExpertLastName = p.Expert.LastName,
            }).ToList();
    }
}
