/*
 * Holds 16-bit PCM audio, mono by default.
 */
namespace Jallenix.Models.Games;

public sealed record SpeechAudioData(
    byte[] Pcm16,
    int SampleRate,
    int ChannelCount = 1)
{
    /// <summary>
    /// Bytes are divided by 2, then by channels, then by rate: 32000 mono bytes at 16000 Hz gives
    /// one second. A non-positive rate or channel count gives zero.
    /// </summary>
    public TimeSpan Duration =>
        SampleRate > 0 && ChannelCount > 0
            ? TimeSpan.FromSeconds((double)Pcm16.Length / sizeof(short) / ChannelCount / SampleRate)
            : TimeSpan.Zero;
}
