/*
 * Contract for asynchronous playback of SpeechAudioData, with a synchronous Stop.
 */
using Jallenix.Models.Games;

namespace Jallenix.Interface.Platform.Speech;

public interface IAudioPlaybackService
{
    Task PlayAsync(SpeechAudioData audio, CancellationToken cancellationToken = default);
    void Stop();
}
