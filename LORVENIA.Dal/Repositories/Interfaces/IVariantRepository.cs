/*
 * Lists the exam variants for the given expertiseId.
 */
using LORVENIA.Dal.Models;

namespace LORVENIA.Dal.Repositories.Interfaces;

public interface IVariantRepository
{
    Task<List<ExamVariant>> GetByExpertiseId(Guid expertiseId, CancellationToken cancellationToken);
}
