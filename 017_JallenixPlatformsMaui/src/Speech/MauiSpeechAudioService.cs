using Jallenix.Interface.Platform.Speech;
using Jallenix.Models.Games;

namespace Jallenix.Platforms.Maui.Speech;

/// <summary>
/// The adapter to the phone's speech recogniser, recorder and player. MAUI offers no such API and
/// this build has no platform target, so it behaves as MAUI Essentials does on plain net10.0: it
/// says "not available" where an interface can (no voice audio, no recognition, no recording) and
/// throws NotImplementedException, the base of Essentials' internal
/// NotImplementedInReferenceAssemblyException, where it can't.
/// </summary>
public sealed class MauiSpeechAudioService : ISpeechReferenceService, ISpeechRecognitionService, IAudioRecordingService, IAudioPlaybackService
{
    private const string NotImplementedMessage = "This functionality is not implemented in the portable version of this assembly.";

    public bool IsRecording => false;

    public Task<SpeechAudioData?> GenerateAsync(string text, string locale, CancellationToken cancellationToken = default) => Task.FromResult<SpeechAudioData?>(null);

    public Task<bool> IsAvailableAsync(string locale, CancellationToken cancellationToken = default) => Task.FromResult(false);

    public Task StartListeningAsync(string locale, CancellationToken cancellationToken = default) => throw new NotImplementedException(NotImplementedMessage);

    public Task<SpeechRecognitionResult> StopListeningAsync(CancellationToken cancellationToken = default)
        => Task.FromResult(new SpeechRecognitionResult(string.Empty, [], IsAvailable: false, ErrorMessage: "Speech recognition is not available."));

    public Task StartAsync(CancellationToken cancellationToken = default) => throw new NotImplementedException(NotImplementedMessage);

    public Task<SpeechAudioData?> StopAsync(CancellationToken cancellationToken = default) => Task.FromResult<SpeechAudioData?>(null);

    public Task PlayAsync(SpeechAudioData audio, CancellationToken cancellationToken = default) => throw new NotImplementedException(NotImplementedMessage);

    /// <summary>
    /// Nothing plays, records or listens, so there is nothing to stop or cancel.
    /// </summary>
    public void Stop()
    {
    }

    public void Cancel()
    {
    }
}
