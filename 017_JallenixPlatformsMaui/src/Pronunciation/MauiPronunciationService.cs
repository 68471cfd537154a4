using Jallenix.Common.Configuration;
using Jallenix.Interface.Platform.Pronunciation;
using Microsoft.Extensions.Logging;

namespace Jallenix.Platforms.Maui.Pronunciation;

/// <summary>
/// Speaks with a voice whose language is the configured one, preferring the configured region.
/// The voice choice is made once and kept. A new speech, Stop or the caller's token ends the speech
/// in progress, which then reports Success.
/// </summary>
public sealed class MauiPronunciationService(
    ITextToSpeechEngine engine,
    PronunciationConfig config,
    ILogger<MauiPronunciationService> logger) : IPronunciationService
{
    private PronunciationLocale? _voice;
    private bool _voiceChosen;
    private CancellationTokenSource? _speech;

    public async Task<PronunciationSpeakResult> SpeakAsync(string text, CancellationToken cancellationToken = default)
    {
        var operationId = Guid.NewGuid().ToString("N");
        var speech = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        Interlocked.Exchange(ref _speech, speech)?.Cancel();
        try
        {
            var voice = await GetVoiceAsync(operationId, speech.Token);
            if (voice is null)
            {
                return PronunciationSpeakResult.NoMatchingVoice;
            }

            await engine.SpeakAsync(text, voice, operationId, speech.Token);
            return PronunciationSpeakResult.Success;
        }
        catch (OperationCanceledException) when (speech.IsCancellationRequested)
        {
            return PronunciationSpeakResult.Success;
        }
        catch (Exception exception)
        {
            logger.LogWarning(exception, "[TTS] {OperationId} speech failed.", operationId);
            return PronunciationSpeakResult.Failed;
        }
        finally
        {
            Interlocked.CompareExchange(ref _speech, null, speech);
        }
    }

    /// <summary>
    /// False when no voice matches or the voices cannot be listed.
    /// </summary>
    public async Task<bool> IsAvailableAsync(CancellationToken cancellationToken = default)
    {
        var operationId = Guid.NewGuid().ToString("N");
        try
        {
            return await GetVoiceAsync(operationId, cancellationToken) is not null;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            logger.LogWarning(exception, "[TTS] {OperationId} voices could not be listed.", operationId);
            return false;
        }
    }

    public void Stop() => Interlocked.Exchange(ref _speech, null)?.Cancel();

    private async Task<PronunciationLocale?> GetVoiceAsync(string operationId, CancellationToken cancellationToken)
    {
        if (!_voiceChosen)
        {
            var voices = (await engine.GetLocalesAsync(operationId, cancellationToken))
                .Select(locale => (Locale: locale, Parts: locale.Language.Split('-', '_')))
                .Where(voice => string.Equals(voice.Parts[0], config.LanguageCode, StringComparison.OrdinalIgnoreCase));
            // Android names the region in Country; other platforms put it in the language tag.
            _voice = voices
                .OrderByDescending(voice => new[] { voice.Locale.Country, voice.Parts.ElementAtOrDefault(1) }.Contains(config.PreferredRegionCode, StringComparer.OrdinalIgnoreCase))
                .Select(voice => voice.Locale)
                .FirstOrDefault();
            _voiceChosen = true;
        }

        return _voice;
    }
}
