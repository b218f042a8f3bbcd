/*
 * User repository that finds users by username, counts them and stages new users on the shared
 * context. New users are written only when SaveChangesAsync is called.
 */
using LORVENIA.Common.Dal.Entities;
using LORVENIA.Common.Repositories.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace LORVENIA.Dal.Repositories.Implementations;

public class UserRepository : IUserRepository
{
    private Is9DbContext _dbContext;
    public UserRepository(Is9DbContext context) 
    { 
        _dbContext = context;
    }
    
    public Task<User?> GetByUsernameAsync(string username, CancellationToken cancellationToken = default)
        => _dbContext.Users.FirstOrDefaultAsync(u => u.Username == username, cancellationToken);

    public async Task AddAsync(User user, CancellationToken cancellationToken = default)
    {
        // Only tracks the user; it is inserted on the next SaveChangesAsync.
        await _dbContext.Users.AddAsync(user, cancellationToken);
    }

    public Task<int> CountAsync(CancellationToken cancellationToken = default)
        => _dbContext.Users.CountAsync(cancellationToken);

    public Task SaveChangesAsync(CancellationToken cancellationToken = default)
        => _dbContext.SaveChangesAsync(cancellationToken);
}
