/*
 * Registers MAUI implementations of the app's storage, backup, content, preference, speech,
 * pronunciation and diagnostics interfaces as singletons in a dependency injection container. The
 * caller's pronunciation configuration is registered as an instance. One shared speech audio
 * object backs four speech and audio interfaces.
 */
using Jallenix.Common.Configuration;
using Jallenix.Interface.Content;
using Jallenix.Interface.Platform.Diagnostics;
using Jallenix.Interface.Platform.Preferences;
using Jallenix.Interface.Platform.Pronunciation;
using Jallenix.Interface.Platform.Speech;
using Jallenix.Interface.Platform.Storage;
using Jallenix.Platforms.Maui.Content;
using Jallenix.Platforms.Maui.Diagnostics;
using Jallenix.Platforms.Maui.Preferences;
using Jallenix.Platforms.Maui.Pronunciation;
using Jallenix.Platforms.Maui.Speech;
using Jallenix.Platforms.Maui.Storage;
using Microsoft.Extensions.DependencyInjection;

namespace Jallenix.DependencyInjection.Maui;

public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddJallenixMaui(
        this IServiceCollection services,
        PronunciationConfig pronunciationConfig)
    {
        // Both checks run before anything is added, so a null argument leaves the collection
        // unchanged.
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(pronunciationConfig);

        // The caller's object itself is registered, so every resolution returns that same
        // configuration instance.
        services.AddSingleton(pronunciationConfig);
        services.AddSingleton<IApplicationStorage, MauiApplicationStorage>();
        services.AddSingleton<ILearnerBackupExporter, MauiLearnerBackupExporter>();
        services.AddSingleton<ILearnerBackupRestorer, MauiLearnerBackupRestorer>();
        services.AddSingleton<IContentImageCatalog, PackagedContentImageCatalog>();
        services.AddSingleton<IContentExampleCatalog, PackagedContentExampleCatalog>();
        services.AddSingleton<IDisplayPreferences, MauiDisplayPreferences>();
        services.AddSingleton<IGamePreferences, MauiGamePreferences>();
        services.AddSingleton<ITextToSpeechEngine, MauiTextToSpeechEngine>();
        services.AddSingleton<IPronunciationService, MauiPronunciationService>();
        services.AddSingleton<IDiagnosticFileShareService, MauiDiagnosticFileShareService>();
        // Registered under its concrete type so the four factories below all resolve this one
        // instance. Mapping each interface directly to this class would give every interface its
        // own separate singleton.
        services.AddSingleton<MauiSpeechAudioService>();
        services.AddSingleton<ISpeechReferenceService>(provider => provider.GetRequiredService<MauiSpeechAudioService>());
        services.AddSingleton<ISpeechRecognitionService>(provider => provider.GetRequiredService<MauiSpeechAudioService>());
        services.AddSingleton<IAudioRecordingService>(provider => provider.GetRequiredService<MauiSpeechAudioService>());
        services.AddSingleton<IAudioPlaybackService>(provider => provider.GetRequiredService<MauiSpeechAudioService>());
        // Returning the same collection lets callers chain further registrations.
        return services;
    }
}
