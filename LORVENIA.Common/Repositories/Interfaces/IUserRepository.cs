/*
 * Declares user storage: lookup by username with a nullable no-match result, add, count, and a
 * separate SaveChangesAsync step.
 */
using LORVENIA.Common.Dal.Entities;
using System.Threading;
using System.Threading.Tasks;

namespace LORVENIA.Common.Repositories.Interfaces;

public interface IUserRepository
{
    Task<User?> GetByUsernameAsync(string username, CancellationToken cancellationToken = default);
    Task AddAsync(User user, CancellationToken cancellationToken = default);

    Task<int> CountAsync(CancellationToken cancellationToken = default);

    Task SaveChangesAsync(CancellationToken cancellationToken = default);
}
