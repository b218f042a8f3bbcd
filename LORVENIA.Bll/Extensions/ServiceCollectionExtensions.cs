/*
 * Registers the business-layer services for dependency injection: MediatR handlers from two
 * assemblies, the shared common services, and the seeding, audio-peak and stream-recording
 * services, then returns the same collection so calls can be chained.
 */
using LORVENIA.Bll.Services.Audio;
using LORVENIA.Bll.Services.RecordingStream;
using LORVENIA.Bll.Services.Seeding;
using LORVENIA.Common.Services;
using MediatR;
using Microsoft.Extensions.DependencyInjection;
using System.Reflection;

namespace LORVENIA.Bll.Extensions;

/// <summary>
/// Расширения для IServiceCollection.
/// </summary>
public static class ServiceCollectionExtensions {
    /// <summary>
    /// Добавляет сервисы бизнес логики и хэндлеры.
    /// </summary>
    /// <param name="services">Сервисы</param>
    /// <returns>Коллекция сервисов.</returns>
    public static IServiceCollection AddIs9Services(this IServiceCollection services) {
        services.AddMediatR(cfg => {
            // Handlers are scanned in this assembly and in the common one, so requests from either
            // resolve.
            cfg.RegisterServicesFromAssemblies(typeof(IAppAssemblyMarker).Assembly,
                typeof(Common.ICommonAssemblyMarker).Assembly);
        });

        services.AddCommonServices(applicationName: "lorvenia.management");

        services.AddScoped<ISeedingService, SeedingService>();
        services.AddScoped<IParticipantAudioPeaksService, ParticipantAudioPeaksService>();
        // Singleton, so one instance serves the whole application, unlike the per-scope services
        // above.
        services.AddSingleton<StreamRecordingService>();

        return services;
    }
}
