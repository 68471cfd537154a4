// Stand-in for the phone's microphone, speech recogniser, speaker and voice (the project's own speech
// seams, as MAUI has no API for them): the microphone gives the PCM of the WAV file placed in the
// "microphone" folder under the device folder (none: no audio), the recogniser gives the text of
// microphone/recognized.txt (none: nothing recognised), the speaker records what it played in
// Played, and the voice speaks a text as a falling tone that lasts a quarter second per character.
using System.Text;
using Jallenix.Interface.Platform.Speech;
using Jallenix.Models.Games;

namespace Jallenix.DeviceStandIn;

public sealed class StandInSpeech(string deviceDirectory)
    : ISpeechReferenceService, ISpeechRecognitionService, IAudioRecordingService, IAudioPlaybackService
{
    private const int VoiceSampleRate = 16000;
    private bool _listening;

    public string MicrophoneDirectory { get; } = Path.Combine(deviceDirectory, "microphone");

    public List<SpeechAudioData> Played { get; } = [];

    public bool IsRecording { get; private set; }

    /// <summary>
    /// A 16 kHz mono tone falling from 240 to 160 Hz over the whole text.
    /// </summary>
    public Task<SpeechAudioData?> GenerateAsync(string text, string locale, CancellationToken cancellationToken = default)
    {
        var count = text.Length * VoiceSampleRate / 4;
        var pcm = new byte[count * 2];
        var phase = 0.0;
        for (var i = 0; i < count; i++)
        {
            phase += 2 * Math.PI * (240 - 80.0 * i / count) / VoiceSampleRate;
            BitConverter.TryWriteBytes(pcm.AsSpan(i * 2), (short)(Math.Sin(phase) * 8000));
        }

        return Task.FromResult<SpeechAudioData?>(count == 0 ? null : new SpeechAudioData(pcm, VoiceSampleRate));
    }

    public Task<bool> IsAvailableAsync(string locale, CancellationToken cancellationToken = default) => Task.FromResult(true);

    public Task StartListeningAsync(string locale, CancellationToken cancellationToken = default)
    {
        _listening = true;
        return Task.CompletedTask;
    }

    public Task<SpeechRecognitionResult> StopListeningAsync(CancellationToken cancellationToken = default)
    {
        var path = Path.Combine(MicrophoneDirectory, "recognized.txt");
        var text = _listening && File.Exists(path) ? File.ReadAllText(path).Trim() : string.Empty;
        _listening = false;
        return Task.FromResult(new SpeechRecognitionResult(text, []));
    }

    public Task StartAsync(CancellationToken cancellationToken = default)
    {
        IsRecording = true;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Reads the format and data chunks of the first WAV file in the microphone folder.
    /// </summary>
    public async Task<SpeechAudioData?> StopAsync(CancellationToken cancellationToken = default)
    {
        var path = IsRecording && Directory.Exists(MicrophoneDirectory) ? Directory.EnumerateFiles(MicrophoneDirectory, "*.wav").FirstOrDefault() : null;
        IsRecording = false;
        if (path is null)
        {
            return null;
        }

        var wav = await File.ReadAllBytesAsync(path, cancellationToken);
        int channels = 1, sampleRate = 0;
        for (int at = 12, size; at + 8 <= wav.Length; at += 8 + size + (size & 1))
        {
            size = BitConverter.ToInt32(wav, at + 4);
            switch (Encoding.ASCII.GetString(wav, at, 4))
            {
                case "fmt ":
                    channels = BitConverter.ToInt16(wav, at + 10);
                    sampleRate = BitConverter.ToInt32(wav, at + 12);
                    break;
                case "data":
                    return new SpeechAudioData(wav[(at + 8)..Math.Min(wav.Length, at + 8 + size)], sampleRate, channels);
            }
        }

        return null;
    }

    public Task PlayAsync(SpeechAudioData audio, CancellationToken cancellationToken = default)
    {
        Played.Add(audio);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Playback ends as it starts, so there is nothing left to stop.
    /// </summary>
    public void Stop()
    {
    }

    /// <summary>
    /// Ends recording and listening without a result.
    /// </summary>
    public void Cancel()
    {
        IsRecording = false;
        _listening = false;
    }
}
