using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.Media;

namespace Jallenix.Platforms.Maui.Pronunciation;

/// <summary>
/// The device's text-to-speech voices. A voice is spoken with the native locale it was listed as,
/// so only listed voices can speak.
/// </summary>
public sealed class MauiTextToSpeechEngine(ITextToSpeech textToSpeech, ILogger<MauiTextToSpeechEngine> logger) : ITextToSpeechEngine
{
    private readonly ConcurrentDictionary<PronunciationLocale, Locale> _locales = new();

    public async Task<IReadOnlyList<PronunciationLocale>> GetLocalesAsync(string operationId, CancellationToken cancellationToken = default)
    {
        // The device call takes no token, so cancellation is only checked before it.
        cancellationToken.ThrowIfCancellationRequested();
        var locales = new List<PronunciationLocale>();
        foreach (var native in await textToSpeech.GetLocalesAsync())
        {
            var locale = new PronunciationLocale(native.Language, native.Country, native.Name, native.Id);
            _locales[locale] = native;
            locales.Add(locale);
        }

        logger.LogDebug("[TTS] {OperationId} listed {Count} voices.", operationId, locales.Count);
        return locales;
    }

    public Task SpeakAsync(string text, PronunciationLocale locale, string operationId, CancellationToken cancellationToken = default)
    {
        logger.LogDebug("[TTS] {OperationId} speaking with {Language}-{Country}.", operationId, locale.Language, locale.Country);
        return textToSpeech.SpeakAsync(text, new SpeechOptions { Locale = _locales[locale] }, cancellationToken);
    }
}
