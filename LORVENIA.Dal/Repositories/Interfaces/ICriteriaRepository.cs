/*
 * Access to grading criteria: an emptiness check, a bulk insert and a full read.
 */
using LORVENIA.Dal.Models;

namespace LORVENIA.Dal.Repositories.Interfaces;

public interface ICriteriaRepository
{
    Task<bool> AnyAsync();
    Task InsertRangeAsync(IEnumerable<Criteria> criteria);
    Task<List<Criteria>> GetAllAsync();
}
