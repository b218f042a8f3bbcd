/*
 * Repository for expertise packages. It finds a package by exam external id, expert external id
 * and Ppe, then loads it with its expert, exam, variants, participants, marks and audios. AddAsync
 * and RemoveAsync only stage changes in the shared context and need a later SaveChangesAsync.
 * RemoveByIdAsync saves on its own.
 */
using LORVENIA.Dal.Models;
using LORVENIA.Dal.Repositories.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace LORVENIA.Dal.Repositories.Implementations;

public class ExpertisePackageRepository : IExpertisePackageRepository
{
    
    private Is9DbContext _dbContext;
    public ExpertisePackageRepository(Is9DbContext context)
    {
        _dbContext = context;
    }
    
    public async Task<bool> ExamExistsAsync(Guid examExternalId, int expertId, string ppe, CancellationToken cancellationToken)
    {
        // All three values must match: the expert is matched by ExternalId through the navigation
        // chain, not by its key.
        return await _dbContext.Exams
            .AnyAsync(x => x.ExternalId == examExternalId && x.ExpertisePackage.Expert.ExternalId == expertId && x.Ppe == ppe, cancellationToken);
    }
    
    public async Task<Guid?> GetPackageIdByExamInfoAsync(Guid examExternalId, int expertId, string ppe, CancellationToken cancellationToken)
    {
        return await _dbContext.Exams
            .Where(e => 
                e.ExternalId == examExternalId &&
                e.Ppe == ppe &&
                e.ExpertisePackage.Expert.ExternalId == expertId)
            .Select(e => (Guid?)e.ExpertisePackageId)
            .FirstOrDefaultAsync(cancellationToken);
    }
    
    public Task<ExpertisePackage> GetByIdAsync(Guid packageId, CancellationToken cancellationToken)
    {
        // Each Include(x => x.Exam) starts a new path to load a further branch: variants,
        // participant marks, then participant audios. FirstOrDefaultAsync gives null when no
        // package has this id.
        return _dbContext.ExpertisePackages
            .Include(x => x.Expert)
            .Include(x => x.Exam)
                .ThenInclude(e => e.Variants)
            .Include(x => x.Exam)
                .ThenInclude(e => e.Participants)
                    .ThenInclude(p => p.Marks)
            .Include(x => x.Exam)
                .ThenInclude(e => e.Participants)
                    .ThenInclude(p => p.Audios)
            .FirstOrDefaultAsync(x => x.Id == packageId, cancellationToken);
    }
    
    public Task<List<ExpertisePackage>> GetAllForExpertiseSelectionAsync(CancellationToken cancellationToken)
    {
        // Loads only the expert and exam, not participants, so listing stays light.
        return _dbContext.ExpertisePackages
            .Include(p => p.Expert)
            .Include(p => p.Exam)
            .ToListAsync(cancellationToken);
    }

    public async Task AddAsync(ExpertisePackage package, CancellationToken cancellationToken)
    {
        // Only tracks the package; it is inserted on the next SaveChangesAsync.
        await _dbContext.ExpertisePackages.AddAsync(package, cancellationToken);
    }

    public Task RemoveAsync(ExpertisePackage package, CancellationToken cancellationToken)
    {
        // Only marks the package for deletion; nothing is written until SaveChangesAsync runs.
        _dbContext.ExpertisePackages.Remove(package);
        return Task.CompletedTask;
    }
    
    public async Task RemoveByIdAsync(Guid id, CancellationToken cancellationToken)
    {
        // Expert is included so it can be removed together with the package.
        var package = await _dbContext.ExpertisePackages
            .Include(p => p.Expert)
            .FirstOrDefaultAsync(p => p.Id == id, cancellationToken);

        // If the id is unknown, nothing is changed or saved.
        if (package is not null)
        {
            // Removing the expert and package in one save lets the cascade remove the exam, its
            // participants and its variants.
            _dbContext.Experts.Remove(package.Expert);
            _dbContext.ExpertisePackages.Remove(package);
            await _dbContext.SaveChangesAsync(cancellationToken);
        }
    }

    public Task SaveChangesAsync(CancellationToken cancellationToken)
    {
        // Commits all pending changes in the shared context, including those from other
        // repositories using the same instance.
        return _dbContext.SaveChangesAsync(cancellationToken);
    }
}
