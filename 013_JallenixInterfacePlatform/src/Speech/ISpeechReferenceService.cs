using Jallenix.Models.Games;

namespace Jallenix.Interface.Platform.Speech;

/// <summary>
/// Produces SpeechAudioData from text and a locale, and a null result means no audio was produced.
/// </summary>
public interface ISpeechReferenceService
{
    Task<SpeechAudioData?> GenerateAsync(
        string text,
        string locale,
        CancellationToken cancellationToken = default);
}
