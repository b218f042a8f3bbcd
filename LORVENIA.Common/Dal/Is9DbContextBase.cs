/*
 * Abstract EF Core context that exposes Users. Subclasses pass options through the protected
 * constructor and can extend OnModelCreating.
 */
namespace LORVENIA.Common.Dal;

using Entities;
using Microsoft.EntityFrameworkCore;

public abstract class Is9DbContextBase : DbContext
{
    public DbSet<User> Users => Set<User>();
    
    protected Is9DbContextBase(DbContextOptions options) : base(options)
    {
    }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        base.OnModelCreating(modelBuilder);
    }
}
