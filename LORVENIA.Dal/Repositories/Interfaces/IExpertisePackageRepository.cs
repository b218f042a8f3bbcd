/*
 * Access to stored expertise packages. An exam is looked up by three values together: external
 * exam id, expert id and PPE code. ExamExistsAsync answers yes or no for that triple, and
 * GetPackageIdByExamInfoAsync returns the package id, or null when there is none. SaveChangesAsync
 * is a separate call.
 */
using LORVENIA.Dal.Models;

namespace LORVENIA.Dal.Repositories.Interfaces;

public interface IExpertisePackageRepository
{
    Task<bool> ExamExistsAsync(Guid examExternalId, int expertId, string ppe, CancellationToken cancellationToken);
    Task<Guid?> GetPackageIdByExamInfoAsync(Guid examExternalId, int expertId, string ppe, CancellationToken cancellationToken);
    Task<ExpertisePackage> GetByIdAsync(Guid packageId, CancellationToken cancellationToken);
    Task<List<ExpertisePackage>> GetAllForExpertiseSelectionAsync(CancellationToken cancellationToken);
    Task AddAsync(ExpertisePackage package, CancellationToken cancellationToken);
    Task RemoveAsync(ExpertisePackage package, CancellationToken cancellationToken);
    Task RemoveByIdAsync(Guid id, CancellationToken cancellationToken);
    Task SaveChangesAsync(CancellationToken cancellationToken);
}
