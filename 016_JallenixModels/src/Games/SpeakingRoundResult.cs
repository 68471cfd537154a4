namespace Jallenix.Models.Games;

/// <summary>
/// Outcome of one speaking round. The pronunciation ratings nest inside
/// <see cref="PronunciationComparisonResult"/>.
/// </summary>
public sealed record SpeakingRoundResult(
    string ExpectedText,
    string RecognizedText,
    bool IsCorrect,
    PronunciationComparisonResult Pronunciation);
