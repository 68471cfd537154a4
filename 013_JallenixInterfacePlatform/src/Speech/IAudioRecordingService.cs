/*
 * Records audio between StartAsync and StopAsync, and Cancel and IsRecording are synchronous.
 */
using Jallenix.Models.Games;

namespace Jallenix.Interface.Platform.Speech;

public interface IAudioRecordingService
{
    bool IsRecording { get; }
    Task StartAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// The result is nullable, so callers must handle the case of no audio.
    /// </summary>
    Task<SpeechAudioData?> StopAsync(CancellationToken cancellationToken = default);
    void Cancel();
}
