/*
 * Speaks text asynchronously and reports the outcome, while Stop is synchronous.
 */
namespace Jallenix.Interface.Platform.Pronunciation;

public interface IPronunciationService
{
    Task<PronunciationSpeakResult> SpeakAsync(
        string text,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The default returns a completed true, so implementers that do not override it always report
    /// availability.
    /// </summary>
    Task<bool> IsAvailableAsync(
        CancellationToken cancellationToken = default) => Task.FromResult(true);

    void Stop();
}
