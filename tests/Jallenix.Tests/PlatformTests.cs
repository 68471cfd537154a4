using Jallenix.Common.Configuration;
using Jallenix.DependencyInjection.Maui;
using Jallenix.DeviceStandIn;
using Jallenix.Interface.Platform.Preferences;
using Jallenix.Interface.Platform.Pronunciation;
using Jallenix.Platforms.Maui.Content;
using Jallenix.Platforms.Maui.Pronunciation;
using Jallenix.Platforms.Maui.Storage;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;

namespace Jallenix.Tests;

public sealed class PlatformTests : IDisposable
{
    private readonly string _deviceDirectory = Directory.CreateTempSubdirectory("jallenix-platform-").FullName;

    public void Dispose() => Directory.Delete(_deviceDirectory, recursive: true);

    [Fact]
    public async Task PronunciationSpeaksWithTheConfiguredLanguagesVoice()
    {
        using var device = CreateDevice("ja");

        Assert.Equal(PronunciationSpeakResult.Success, await device.GetRequiredService<IPronunciationService>().SpeakAsync("みず"));
        var engine = (StandInTextToSpeechEngine)device.GetRequiredService<ITextToSpeechEngine>();
        Assert.Equal([("みず", new PronunciationLocale("ja", "JP", "Japanese", "ja-JP"))], engine.Spoken);
    }

    [Fact]
    public async Task PronunciationReportsAMissingVoiceAndAFailingEngineWithoutThrowing()
    {
        using var device = CreateDevice("ko");
        var pronunciation = device.GetRequiredService<IPronunciationService>();

        Assert.Equal(PronunciationSpeakResult.NoMatchingVoice, await pronunciation.SpeakAsync("물"));
        Assert.False(await pronunciation.IsAvailableAsync());
        Assert.Empty(((StandInTextToSpeechEngine)device.GetRequiredService<ITextToSpeechEngine>()).Spoken);

        // The region-tagged voice is preferred over the first voice of the language.
        var failing = new FailingEngine();
        var service = new MauiPronunciationService(failing, new PronunciationConfig { LanguageCode = "ja", PreferredRegionCode = "JP" }, NullLogger<MauiPronunciationService>.Instance);
        Assert.Equal(PronunciationSpeakResult.Failed, await service.SpeakAsync("みず"));
        Assert.Equal("ja-JP", failing.Asked?.Language);
    }

    [Fact]
    public void GamePreferencesRaiseTheChangeEventOnlyWhenAPracticeFlagChanges()
    {
        using var device = CreateDevice("ja");
        var preferences = device.GetRequiredService<IGamePreferences>();
        var raised = 0;
        preferences.PracticeSkillsChanged += (_, _) => raised++;

        preferences.PracticeListening = true;
        preferences.EnglishAnswersOnly = true;
        Assert.Equal(0, raised);
        preferences.PracticeListening = false;
        preferences.PracticeListening = false;
        Assert.Equal(1, raised);
        Assert.False(preferences.PracticeListening);
        Assert.True(preferences.EnglishAnswersOnly);
    }

    [Fact]
    public async Task PackagedImagesAreCopiedIntoAppDataAndKeysWithoutAnImageAreLeftOut()
    {
        var package = Directory.CreateDirectory(Path.Combine(_deviceDirectory, "package", "ContentImages"));
        await File.WriteAllTextAsync(Path.Combine(package.FullName, "index.txt"), "ja_grapheme_6c34.png\n");
        await File.WriteAllBytesAsync(Path.Combine(package.FullName, "ja_grapheme_6c34.png"), [137, 80, 78, 71]);
        var storage = new MauiApplicationStorage(new StandInFileSystem(_deviceDirectory, package.Parent!.FullName));

        var images = await new PackagedContentImageCatalog(storage).GetImagesAsync(["ja:grapheme:6c34", "ja:grapheme:706b"], default);

        var image = Assert.Single(Assert.Single(images, entry => entry.Key == "ja:grapheme:6c34").Value);
        Assert.Single(images);
        Assert.Equal(("image/png", "flashcardimage"), (image.MimeType, image.RoleCode));
        Assert.StartsWith(storage.AppDataDirectory, image.RelativePath);
        Assert.Equal([137, 80, 78, 71], await File.ReadAllBytesAsync(image.RelativePath));
    }

    [Fact]
    public async Task RestoreWithNothingPickedReturnsFalse()
    {
        using var device = CreateDevice("ja");
        var restorer = new MauiLearnerBackupRestorer(backupService: null!, device.GetRequiredService<Microsoft.Maui.Storage.IFileSystem>(), device.GetRequiredService<Microsoft.Maui.Storage.IFilePicker>());

        Assert.False(await restorer.RestoreAsync(default));
    }

    private ServiceProvider CreateDevice(string languageCode) => new ServiceCollection()
        .AddLogging()
        .AddJallenixMaui(new PronunciationConfig { LanguageCode = languageCode, PreferredRegionCode = "JP" })
        .AddDeviceStandIn(_deviceDirectory)
        .BuildServiceProvider();

    private sealed class FailingEngine : ITextToSpeechEngine
    {
        public PronunciationLocale? Asked { get; private set; }

        public Task<IReadOnlyList<PronunciationLocale>> GetLocalesAsync(string operationId, CancellationToken cancellationToken = default)
            => Task.FromResult<IReadOnlyList<PronunciationLocale>>([new("en-US", null, null, "1"), new("ja", null, null, "2"), new("ja-JP", null, null, "3")]);

        public Task SpeakAsync(string text, PronunciationLocale locale, string operationId, CancellationToken cancellationToken = default)
        {
            Asked = locale;
            throw new InvalidOperationException("The voice is gone.");
        }
    }
}
