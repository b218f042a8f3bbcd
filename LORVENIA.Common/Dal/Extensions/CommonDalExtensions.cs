/*
 * Extension on IServiceCollection, generic over a DbContext type, that returns the same collection
 * for chaining.
 */
namespace LORVENIA.Common.Dal.Extensions;

using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

public static class CommonDalExtensions
{
    public static IServiceCollection AddCommonDal<TDbContext>(this IServiceCollection services)
        where TDbContext : DbContext
    {
        return services;
    }
}
