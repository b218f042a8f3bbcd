using LORVENIA.Common.Services.Password;
using LORVENIA.Common.Services.Paths;
using Microsoft.Extensions.DependencyInjection;

namespace LORVENIA.Common.Services;

public static class CommonServiceCollectionExtensions
{
    /// <summary>
    /// Registers the shared services; applicationName names the data folder and the database file.
    /// </summary>
    public static IServiceCollection AddCommonServices(this IServiceCollection services, string applicationName)
    {
        services.Configure<PathOptions>(o => o.ApplicationName = applicationName);
        services.AddSingleton<IPathService, DefaultPathService>();
        services.AddScoped<IPasswordService, PasswordService>();
        return services;
    }
}
