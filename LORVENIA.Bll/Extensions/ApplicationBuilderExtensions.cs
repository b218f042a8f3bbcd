using LORVENIA.Bll.Services.Seeding;
using LORVENIA.Dal;
using Microsoft.AspNetCore.Builder;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;


namespace LORVENIA.Bll.Extensions;

/// <summary>
/// Расширения для IApplicationBuilder.
/// </summary>
public static class ApplicationBuilderExtensions {
    /// <summary>
    /// Выполняет применение миграций и инициализацию данных при запуске приложения.
    /// </summary>
    /// <param name="app">Приложение.</param>
    public static async Task EnsureDbMigratedAndSeededAsync(this IApplicationBuilder app) {
        // A scope is needed because the DbContext and seeding service are scoped and cannot come
        // from the root provider.
        using var scope = app.ApplicationServices.CreateScope();

        var ctx = scope.ServiceProvider.GetRequiredService<Is9DbContext>();
        // Migrations run before seeding so the seeder sees the current schema.
        await ctx.Database.MigrateAsync(); // применит pending миграции
        var seeding = scope.ServiceProvider.GetRequiredService<ISeedingService>();
        await seeding.SeedAsync();
    }
}
