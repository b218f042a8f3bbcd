using LORVENIA.Dal.Models;
using LORVENIA.Dal.Repositories.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace LORVENIA.Dal.Repositories.Implementations;

/// <summary>
/// Read-only repository that lists the variants of the exam in a given expertise package.
/// </summary>
public class VariantRepository : IVariantRepository
{
    private Is9DbContext _dbContext;
    public VariantRepository(Is9DbContext context)
    {
        _dbContext = context;
    }
    
    public Task<List<ExamVariant>> GetByExpertiseId(Guid expertiseId, CancellationToken cancellationToken)
    {
        // Filters through the Exam navigation, which becomes a join, and gives an empty list when
        // the package has no exam or no variants.
        return _dbContext.ExamVariants
            .Where(x => x.Exam.ExpertisePackageId == expertiseId)
            .ToListAsync(cancellationToken);
    }
}
