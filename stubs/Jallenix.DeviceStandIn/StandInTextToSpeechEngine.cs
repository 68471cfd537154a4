// Stand-in for the phone's text-to-speech voices (the project's ITextToSpeechEngine, as MAUI offers
// no public way to make a Locale): a Japanese (ja-JP) and an English (en-US) voice; what they are
// asked to speak is recorded in Spoken.
using System.Collections.Concurrent;
using Jallenix.Platforms.Maui.Pronunciation;

namespace Jallenix.DeviceStandIn;

public sealed class StandInTextToSpeechEngine : ITextToSpeechEngine
{
    private static readonly PronunciationLocale[] Voices =
    [
        new("ja", "JP", "Japanese", "ja-JP"),
        new("en", "US", "English", "en-US"),
    ];

    public ConcurrentQueue<(string Text, PronunciationLocale Locale)> Spoken { get; } = new();

    public Task<IReadOnlyList<PronunciationLocale>> GetLocalesAsync(string operationId, CancellationToken cancellationToken = default)
        => Task.FromResult<IReadOnlyList<PronunciationLocale>>(Voices);

    public Task SpeakAsync(string text, PronunciationLocale locale, string operationId, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        Spoken.Enqueue((text, locale));
        return Task.CompletedTask;
    }
}
