using System.Text;
using Jallenix.DeviceStandIn;
using Jallenix.Games;
using Jallenix.Interface.Data.Learning;
using Jallenix.Interface.Learning;
using Jallenix.Interface.Quests;
using Jallenix.Models.Games;
using Jallenix.Models.Learning;
using Jallenix.ViewModels.Games;

namespace Jallenix.Tests;

public sealed class TalkTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new class instance for each test and disposes it afterwards, so every test
    /// gets its own app.
    /// </summary>
    private readonly TestApp _app = new();

    public void Dispose() => _app.Dispose();

    [Fact]
    public async Task SayingTheWordMatchesWithPitchAndTimingRatingsAndRaisesItsSpeakingMastery()
    {
        var (talk, speech, progress, id) = await StartAsync();
        var item = talk.Item!;
        Assert.Equal(SpeakingGameState.Ready, talk.State);
        Assert.StartsWith("ja:lexeme:", item.StableKey);
        // The reference audio played when the game started is reused as the learner's recording,
        // so the timing and pitch should match exactly.
        var reference = Assert.Single(speech.Played);

        // The learner repeats the reference word just as the voice said it.
        Say(item.Reading, reference);
        await talk.StartRecordingCommand.ExecuteAsync(null);
        Assert.Equal(SpeakingGameState.Recording, talk.State);
        await talk.StopRecordingCommand.ExecuteAsync(null);

        Assert.Equal(SpeakingGameState.Result, talk.State);
        Assert.Equal((item.DisplayText, item.Reading, true), (talk.Result!.ExpectedText, talk.Result.RecognizedText, talk.Result.IsCorrect));
        Assert.Equal((PronunciationRating.Good, PronunciationRating.Good), (talk.Result.Pronunciation.TimingRating, talk.Result.Pronunciation.PitchRating));
        // One correct speaking attempt is expected to leave mastery at exactly 2 percent.
        Assert.Equal(2m, (await progress.GetProgressAsync(id, new LearningItemReference(item.StableKey), SkillCodes.Speaking, default))!.MasteryPercent);
    }

    [Fact]
    public async Task SayingAnotherWordEndsUnmatchedAndRecordsNothing()
    {
        var (talk, speech, progress, id) = await StartAsync();

        // The recogniser reports a different reading while the audio still matches, so only the
        // recognised text differs from the item.
        Say("ちがうことば", speech.Played[0]);
        await talk.StartRecordingCommand.ExecuteAsync(null);
        await talk.StopRecordingCommand.ExecuteAsync(null);

        Assert.Equal((SpeakingGameState.Result, false), (talk.State, talk.Result!.IsCorrect));
        Assert.Null(await progress.GetProgressAsync(id, new LearningItemReference(talk.Item!.StableKey), SkillCodes.Speaking, default));
    }

    [Fact]
    public async Task NoMicrophoneAudioIsARecoverableError()
    {
        var (talk, _, _, _) = await StartAsync();
        // Null audio writes recognized.txt but no said.wav.
        Say(talk.Item!.Reading, null);

        await talk.StartRecordingCommand.ExecuteAsync(null);
        await talk.StopRecordingCommand.ExecuteAsync(null);

        Assert.Equal((SpeakingGameState.RecoverableError, null), (talk.State, talk.Result));
        Assert.Equal("No sound came from the microphone. Please try again.", talk.StatusMessage);
        // The start command stays available so the learner can try again.
        Assert.True(talk.StartRecordingCommand.CanExecute(null));
    }

    [Fact]
    public void TimingIsRatedByTheVoicedLengthRatioPitchByTheContourAndSilenceIsNotEnoughData()
    {
        var analyzer = new PronunciationAnalyzer();
        var reference = analyzer.Analyze(Tone(1.0, 240, 160));

        // Against a 1 second reference glide, the cases are 10%, 30% and 50% longer takes (Good,
        // Close, Different timing), a reversed glide of the same length (pitch Different), and
        // silence (both NotEnoughData).
        var ratings = new[] { Tone(1.1, 240, 160), Tone(1.3, 240, 160), Tone(1.5, 240, 160), Tone(1.0, 160, 240), Tone(1.0, 0, 0) }
            .Select(learner => analyzer.Compare(reference, analyzer.Analyze(learner)))
            .Select(comparison => (comparison.TimingRating, comparison.PitchRating));

        Assert.Equal(
        [
            (PronunciationRating.Good, PronunciationRating.Good),
            (PronunciationRating.Close, PronunciationRating.Good),
            (PronunciationRating.Different, PronunciationRating.Good),
            (PronunciationRating.Good, PronunciationRating.Different),
            (PronunciationRating.NotEnoughData, PronunciationRating.NotEnoughData),
        ], ratings);
    }

    /// <summary>
    /// A 16 kHz mono tone gliding from one pitch to another; 0 Hz is silence.
    /// </summary>
    private static SpeechAudioData Tone(double seconds, double fromHz, double toHz)
    {
        // For example, 1.0 second gives 16000 samples and 32000 bytes of 16-bit PCM.
        var count = (int)(seconds * 16000);
        var pcm = new byte[count * 2];
        var phase = 0.0;
        for (var i = 0; i < count; i++)
        {
            // The frequency moves linearly from fromHz to toHz across the samples. Adding up the
            // phase step by step keeps the wave continuous as the pitch changes.
            phase += 2 * Math.PI * (fromHz + (toHz - fromHz) * i / count) / 16000;
            // Each sample is scaled to an amplitude of 8000 and written as two bytes at its own
            // offset.
            BitConverter.TryWriteBytes(pcm.AsSpan(i * 2), (short)(Math.Sin(phase) * 8000));
        }

        return new SpeechAudioData(pcm, 16000);
    }

    /// <summary>
    /// Places what the recogniser hears and, unless null, the audio as a WAV file for the microphone.
    /// </summary>
    private void Say(string text, SpeechAudioData? audio)
    {
        var microphone = Directory.CreateDirectory(_app.Get<StandInSpeech>().MicrophoneDirectory).FullName;
        File.WriteAllText(Path.Combine(microphone, "recognized.txt"), text);
        if (audio is null)
        {
            return;
        }

        // Writes a 44-byte PCM WAV header followed by the samples. BinaryWriter writes each
        // integer little-endian.
        using var wav = new BinaryWriter(File.Create(Path.Combine(microphone, "said.wav")), Encoding.ASCII);
        wav.Write("RIFF"u8);
        // The RIFF size counts everything after this field: 36 header bytes plus the data.
        wav.Write(36 + audio.Pcm16.Length);
        wav.Write("WAVEfmt "u8);
        // The fmt chunk is 16 bytes long. It gives format 1 (PCM) and 1 channel, then the sample
        // rate, a byte rate of two bytes per sample, a block align of 2 and 16 bits per sample.
        wav.Write(16);
        wav.Write((short)1);
        wav.Write((short)1);
        wav.Write(audio.SampleRate);
        wav.Write(audio.SampleRate * 2);
        wav.Write((short)2);
        wav.Write((short)16);
        wav.Write("data"u8);
        wav.Write(audio.Pcm16.Length);
        wav.Write(audio.Pcm16);
    }

    /// <summary>
    /// The Talk screen as the app joins it, on the device stand-in, for a learner who has activated
    /// Everyday Words with speaking; started, so its first word is ready.
    /// </summary>
    private async Task<(JallenixTalkViewModel Talk, StandInSpeech Speech, ILearnerProgressRepository Progress, Guid Id)> StartAsync()
    {
        var id = (await _app.Get<ICurrentLearnerService>().GetCurrentAsync(default)).Id;
        // Selects Everyday Words with a skill set that includes speaking and activates it, so Talk
        // has items to offer.
        await _app.Get<IQuestService>().SetSelectionAsync(id, "ja:quest:everyday-words", "reading-listening-speaking", true, default);
        var talk = _app.Get<JallenixTalkViewModel>();
        // Starting prepares the first word and plays its reference once, which the first test
        // checks through speech.Played.
        await talk.StartAsync();
        return (talk, _app.Get<StandInSpeech>(), _app.Get<ILearnerProgressRepository>(), id);
    }
}
