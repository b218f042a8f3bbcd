using LORVENIA.Common.Services.Audio;
using LORVENIA.Common.Services.Password;
using LORVENIA.Common.Services.Paths;
using LORVENIA.Common.Services.Recording.AudioCapturePipeline;
using LORVENIA.Common.Services.Recording.AudioConverter;
using LORVENIA.Common.Services.Recording.CaptureDeviceEnumerator;
using LORVENIA.Common.Services.Recording.ProcessRunner;
using LORVENIA.Common.Services.Recording.ToolLocator;
using Microsoft.Extensions.DependencyInjection;

namespace LORVENIA.Common.Services;

public static class CommonServiceCollectionExtensions
{
    /// <summary>
    /// Registers the shared services; applicationName names the data folder and the database file.
    /// </summary>
    public static IServiceCollection AddCommonServices(this IServiceCollection services, string applicationName)
    {
        // PathOptions carries only the application name; the path service builds its folders from
        // it.
        services.Configure<PathOptions>(o => o.ApplicationName = applicationName);
        services.AddSingleton<IPathService, DefaultPathService>();
        services.AddScoped<IPasswordService, PasswordService>();
        services.AddSingleton<IToolLocator, ToolLocator>();
        // AudioPeaksComputer is a singleton, so IToolLocator and IProcessRunner must stay
        // singletons too.
        services.AddSingleton<IAudioPeaksComputer, AudioPeaksComputer>();
        services.AddSingleton<IProcessRunner, ProcessRunner>();
        services.AddSingleton<ICaptureDeviceEnumerator, CaptureDeviceEnumerator>();
        services.AddSingleton<IAudioCapturePipelineStarter, AudioCapturePipelineStarter>();
        services.AddSingleton<IAudioConverter, AudioConverter>();
        return services;
    }
}
