/*
 * Declares a speech engine that lists its available locales and speaks text in a chosen locale,
 * tagging each call with an operation ID.
 */
namespace Jallenix.Platforms.Maui.Pronunciation
{
    public interface ITextToSpeechEngine
    {
        Task<IReadOnlyList<PronunciationLocale>> GetLocalesAsync(string operationId, CancellationToken cancellationToken = default);
        Task SpeakAsync(string text, PronunciationLocale locale, string operationId, CancellationToken cancellationToken = default);
    }
}
