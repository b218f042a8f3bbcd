/*
 * Fills an empty database with a default login user and a fixed set of scoring criteria. SeedAsync
 * runs the user step and then the criteria step. Each step checks whether its table already has
 * rows and does nothing if it does, so repeated runs add nothing. The user is written through the
 * repository and the criteria through the db context, each with its own save.
 */
using System.Threading;
using System.Threading.Tasks;
using BCrypt.Net;
using LORVENIA.Bll.Constants;
using LORVENIA.Common.Dal.Entities;
using LORVENIA.Common.Repositories.Interfaces;
using LORVENIA.Dal;
using LORVENIA.Dal.Models;
using Microsoft.EntityFrameworkCore;

namespace LORVENIA.Bll.Services.Seeding;

public class SeedingService : ISeedingService
{
    private readonly IUserRepository _userRepository;
    private readonly Is9DbContext _context;

    public SeedingService(IUserRepository userRepository, Is9DbContext context)
    {
        _userRepository = userRepository;
        _context = context;
    }

    /// <summary>
    /// The steps save separately, so if the criteria step fails, the user that was already saved
    /// stays.
    /// </summary>
    public async Task SeedAsync(CancellationToken cancellationToken = default)
    {
        await SeedUserAsync(cancellationToken);
        await SeedCriteriasAsync(cancellationToken);
    }

    private async Task SeedUserAsync(CancellationToken cancellationToken = default)
    {
        // Any existing user, not only the default one, skips this step, so changing the default
        // constants does not affect a database that already has users.
        if (await _userRepository.CountAsync(cancellationToken) > 0)
            return;

        // Only the BCrypt hash, with its generated salt, is stored; the plain default password is
        // not persisted.
        var user = new User
        {
            Username = AuthConstants.DefaultUsername,
            PasswordHash = BCrypt.Net.BCrypt.HashPassword(AuthConstants.DefaultPassword),
        };

        await _userRepository.AddAsync(user, cancellationToken);
        await _userRepository.SaveChangesAsync(cancellationToken);

        System.Console.WriteLine("[LORVENIA] Seeded default user: {0}", AuthConstants.DefaultUsername);
    }

    public async Task SeedCriteriasAsync(CancellationToken cancellationToken)
    {
        // The same any-row check applies here, so edits to the list below never reach a database
        // that already has criteria.
        if (_context.Criterias.Count() > 0)
            return;

        // Thirteen criteria, each allowing scores from 0 up to its MaxValue.
        var criterias = new List<Criteria>
        {
            new() { Name = "Ч1", MinValue = 0, MaxValue = 1 },
            new() { Name = "Ч2", MinValue = 0, MaxValue = 1 },
            new() { Name = "Ч3", MinValue = 0, MaxValue = 1 },
            new() { Name = "П1", MinValue = 0, MaxValue = 2 },
            new() { Name = "П2", MinValue = 0, MaxValue = 1 },
            new() { Name = "П3", MinValue = 0, MaxValue = 1 },
            new() { Name = "М1", MinValue = 0, MaxValue = 2 },
            new() { Name = "М2", MinValue = 0, MaxValue = 1 },
            new() { Name = "Д1", MinValue = 0, MaxValue = 3 },
            new() { Name = "Р1", MinValue = 0, MaxValue = 2 },
            new() { Name = "Р2", MinValue = 0, MaxValue = 2 },
            new() { Name = "Р3", MinValue = 0, MaxValue = 2 },
            new() { Name = "Р4", MinValue = 0, MaxValue = 1 },
        };

        // All thirteen rows are inserted by a single SaveChanges call.
        await _context.Criterias.AddRangeAsync(criterias, cancellationToken);
        await _context.SaveChangesAsync(cancellationToken);

        System.Console.WriteLine("[LORVENIA] Seeded criterias");
    }
}
