namespace Jallenix.Models.Games;

/// <summary>
/// Holds the expected item together with its reference audio and the analysis of that audio.
/// </summary>
public sealed record SpeakingGameRound(
    SpeakingGameItem Item,
    SpeechAudioData ReferenceAudio,
    PronunciationAnalysisResult ReferenceAnalysis);
