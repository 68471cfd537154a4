using Jallenix.Access;
using Jallenix.Common.Configuration;
using Jallenix.DependencyInjection;
using Jallenix.DependencyInjection.Maui;
using Jallenix.Interface.Dictionary;
using Jallenix.Interface.Platform.Storage;
using Jallenix.ViewModels.Dictionary;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Hosting;
using Microsoft.Maui.Media;
using Microsoft.Maui.Storage;

namespace Jallenix.App;

/// <summary>
/// Composes the app: its settings, the device services and every Jallenix registration.
/// </summary>
public static class MauiProgram
{
    public static MauiApp CreateMauiApp()
    {
        var app = CreateBuilder().Build();
        // The first meaning search scans every meaning, so one cold search is run at start; a
        // failure only costs the first real search its speed.
        var logger = app.Services.GetRequiredService<ILogger<MauiApp>>();
        _ = app.Services.GetRequiredService<IDictionarySearchService>().WarmUpAsync(CancellationToken.None)
            .ContinueWith(task => logger.LogWarning(task.Exception, "Dictionary warm-up failed."), TaskContinuationOptions.OnlyOnFaulted);
        return app;
    }

    /// <summary>
    /// Everything registered; a host may add services, such as a device stand-in, before Build.
    /// Settings come from the embedded appsettings.json, overridden by JALLENIX_ environment
    /// variables (e.g. JALLENIX_OpenSubtitles__BaseUrl).
    /// </summary>
    public static MauiAppBuilder CreateBuilder()
    {
        var builder = MauiApp.CreateBuilder();
        using (var settings = typeof(MauiProgram).Assembly.GetManifestResourceStream("Jallenix.App.appsettings.json")!)
        {
            builder.Configuration.AddJsonStream(settings);
        }
        builder.Configuration.AddEnvironmentVariables("JALLENIX_");
        var configuration = builder.Configuration;

        var services = builder.Services;
        services.AddSingleton(FileSystem.Current);
        services.AddSingleton(Preferences.Default);
        services.AddSingleton(Share.Default);
        services.AddSingleton(FilePicker.Default);
        services.AddSingleton(TextToSpeech.Default);
        services.AddJallenix(
            new AppConfig
            {
                LearnerLanguageCode = "en",
                OpenSubtitles = new OpenSubtitlesConfig { BaseUrl = configuration["OpenSubtitles:BaseUrl"]!, ApiKey = configuration["OpenSubtitles:ApiKey"] ?? string.Empty },
            },
            new ContentDatabaseConfig
            {
                CorePackagedAssetName = "JallenixQuest.Core.db",
                LanguageContentPackagedAssetName = "JallenixQuest.Content.ja.db",
                InstalledCoreFileName = "JallenixQuest.Core.db",
                InstalledLanguageContentFileName = "JallenixQuest.Content.ja.db",
            },
            new LearnerConfig { TargetLanguageCode = "ja", ExplanationLanguageCode = "en" },
            new SearchPresentationConfig
            {
                SearchPrompt = "Search words and kanji by meaning.",
                AllLabel = "All",
                SearchingText = "Searching…",
                ResultLimit = 50,
                NoResultsText = "No results for \"{0}\".",
                FailureText = "Search failed. Please try again.",
            });
        services.AddJallenixMaui(new PronunciationConfig { LanguageCode = "ja", PreferredRegionCode = "JP" });
        services.AddJallenixMarketplace(new Uri(configuration["Marketplace:FunctionBaseUri"]!));
        services.AddSingleton(new AlphaTesterAccessConfig
        {
            EndpointUri = new Uri(configuration["AlphaRegistration:EndpointUri"]!),
            BuildKey = typeof(MauiProgram).Assembly.GetName().Version!.ToString(),
            Platform = DeviceInfo.Current.Platform.ToString(),
        });
        // The access check has an HttpClient of its own, apart from the OpenSubtitles client that
        // AddJallenix registers for plain HttpClient.
        services.AddSingleton<IAlphaTesterAccessService>(provider => new AlphaTesterAccessService(
            new HttpClient(),
            provider.GetRequiredService<IApplicationStorage>(),
            provider.GetRequiredService<AlphaTesterAccessConfig>(),
            provider.GetRequiredService<TimeProvider>(),
            provider.GetService<ILogger<AlphaTesterAccessService>>()));
        return builder;
    }
}
