/*
 * Locale-based speech recognition: check availability, start listening with a locale, then stop to
 * obtain a SpeechRecognitionResult, or call Cancel.
 */
using Jallenix.Models.Games;

namespace Jallenix.Interface.Platform.Speech;

public interface ISpeechRecognitionService
{
    Task<bool> IsAvailableAsync(string locale, CancellationToken cancellationToken = default);
    Task StartListeningAsync(string locale, CancellationToken cancellationToken = default);
    Task<SpeechRecognitionResult> StopListeningAsync(CancellationToken cancellationToken = default);
    void Cancel();
}
