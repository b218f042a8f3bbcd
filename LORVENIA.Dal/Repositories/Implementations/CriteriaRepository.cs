/*
 * Criteria repository that checks whether any rows exist, inserts a batch and lists all criteria.
 */
using LORVENIA.Dal.Models;
using LORVENIA.Dal.Repositories.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace LORVENIA.Dal.Repositories.Implementations;

public class CriteriaRepository : ICriteriaRepository
{
    
    private Is9DbContext _dbContext;
    public CriteriaRepository(Is9DbContext context)
    {
        _dbContext = context;
    }
    public Task<bool> AnyAsync()
    {
        // Returns true as soon as one row exists, without loading any rows.
        return _dbContext.Criterias.AnyAsync(); 
    }
    
    public async Task InsertRangeAsync(IEnumerable<Criteria> criteria)
    {
        // Unlike the AddAsync methods in the other repositories, this saves right away, so the
        // batch is committed by this call.
        _dbContext.Criterias.AddRange(criteria);
        await _dbContext.SaveChangesAsync();
    }
    
    public async Task<List<Criteria>> GetAllAsync()
    {
        // Ordering by Id gives a stable order, in insertion order for database-assigned ids.
        return await _dbContext.Criterias
            .OrderBy(x => x.Id)
            .ToListAsync();
    }
}
