using Jallenix.Common.Configuration;
using Jallenix.DeviceStandIn;
using Jallenix.Interface.Content;
using Jallenix.Interface.Platform.Preferences;
using Jallenix.Interface.Platform.Pronunciation;
using Jallenix.Interface.Platform.Storage;
using Jallenix.Platforms.Maui.Pronunciation;
using Microsoft.Extensions.Logging.Abstractions;

namespace Jallenix.Tests;

public class PlatformTests
{
    [Fact]
    public async Task PronunciationSpeaksWithTheConfiguredLanguagesVoice()
    {
        using var app = new TestApp();

        Assert.Equal(PronunciationSpeakResult.Success, await app.Get<IPronunciationService>().SpeakAsync("みず"));
        var engine = (StandInTextToSpeechEngine)app.Get<ITextToSpeechEngine>();
        Assert.Equal([("みず", new PronunciationLocale("ja", "JP", "Japanese", "ja-JP"))], engine.Spoken);
    }

    [Fact]
    public async Task PronunciationReportsAMissingVoiceAndAFailingEngineWithoutThrowing()
    {
        using var app = new TestApp(configure: services => services.AddSingleton(new PronunciationConfig { LanguageCode = "ko", PreferredRegionCode = "JP" }));
        var pronunciation = app.Get<IPronunciationService>();

        Assert.Equal(PronunciationSpeakResult.NoMatchingVoice, await pronunciation.SpeakAsync("물"));
        Assert.False(await pronunciation.IsAvailableAsync());
        Assert.Empty(((StandInTextToSpeechEngine)app.Get<ITextToSpeechEngine>()).Spoken);

        // The region-tagged voice is preferred over the first voice of the language.
        var failing = new FailingEngine();
        var service = new MauiPronunciationService(failing, new PronunciationConfig { LanguageCode = "ja", PreferredRegionCode = "JP" }, NullLogger<MauiPronunciationService>.Instance);
        // The engine's exception becomes a Failed result and does not escape SpeakAsync.
        Assert.Equal(PronunciationSpeakResult.Failed, await service.SpeakAsync("みず"));
        Assert.Equal("ja-JP", failing.Asked?.Language);
    }

    [Fact]
    public void GamePreferencesRaiseTheChangeEventOnlyWhenAPracticeFlagChanges()
    {
        using var app = new TestApp();
        var preferences = app.Get<IGamePreferences>();
        var raised = 0;
        preferences.PracticeSkillsChanged += (_, _) => raised++;

        // Setting PracticeListening to true raises nothing, so it is already true here, and
        // EnglishAnswersOnly never raises the event.
        preferences.PracticeListening = true;
        preferences.EnglishAnswersOnly = true;
        Assert.Equal(0, raised);
        preferences.PracticeListening = false;
        // The repeated false is no change, so the count stays at 1.
        preferences.PracticeListening = false;
        Assert.Equal(1, raised);
        Assert.False(preferences.PracticeListening);
        Assert.True(preferences.EnglishAnswersOnly);
    }

    [Fact]
    public async Task PackagedImagesAreCopiedIntoAppDataAndKeysWithoutAnImageAreLeftOut()
    {
        using var app = new TestApp();

        // Only 5c71 has a packaged image, and 706b is left out of the result rather than mapped to
        // an empty list.
        var images = await app.Get<IContentImageCatalog>().GetImagesAsync(["ja:grapheme:5c71", "ja:grapheme:706b"], default);

        var image = Assert.Single(Assert.Single(images, entry => entry.Key == "ja:grapheme:5c71").Value);
        Assert.Single(images);
        Assert.Equal(("image/png", "flashcardimage"), (image.MimeType, image.RoleCode));
        Assert.StartsWith(app.Get<IApplicationStorage>().AppDataDirectory, image.RelativePath);
        // The copy in app data must match the packaged resource byte for byte.
        Assert.Equal(await File.ReadAllBytesAsync(Path.Combine(AppContext.BaseDirectory, "Resources", "Raw", "ContentImages", "ja_grapheme_5c71.png")), await File.ReadAllBytesAsync(image.RelativePath));
    }

    /// <summary>
    /// Offers three locales, records the one it is asked to speak with, then always throws.
    /// </summary>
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
