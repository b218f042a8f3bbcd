/*
 * Hosts the web API. It registers controllers, services, a SQLite context and four repositories,
 * then wraps requests in exception middleware and migrates and seeds the database before serving.
 */
using LORVENIA.Bll.Extensions;
using LORVENIA.Common.Middlewares;
using LORVENIA.Common.Repositories.Interfaces;
using LORVENIA.Common.Services.Paths;
using LORVENIA.Dal;
using LORVENIA.Dal.Repositories.Implementations;
using LORVENIA.Dal.Repositories.Interfaces;
using Microsoft.EntityFrameworkCore;

var builder = WebApplication.CreateBuilder(args);

builder.Services.AddControllers();
builder.Services.AddIs9Services();
// The database path is read from IPathService each time context options are built, so that service
// must be registered in the container.
builder.Services.AddDbContext<Is9DbContext>((sp, options) =>
    options.UseSqlite($"Data Source={sp.GetRequiredService<IPathService>().GetDbPath("1")}"));

builder.Services.AddScoped<IUserRepository, UserRepository>();
builder.Services.AddScoped<ICriteriaRepository, CriteriaRepository>();
builder.Services.AddScoped<IExpertisePackageRepository, ExpertisePackageRepository>();
builder.Services.AddScoped<IVariantRepository, VariantRepository>();

var app = builder.Build();

// Registered first, so it wraps everything added after it, including the controllers.
app.UseMiddleware<ExceptionHandlerMiddleware>();
// Runs before RunAsync, so no request is served against an unmigrated or unseeded database.
await app.EnsureDbMigratedAndSeededAsync();
app.MapControllers();

await app.RunAsync();

/// <summary>
/// Public so that tests can host the program with WebApplicationFactory.
/// </summary>
public partial class Program;
