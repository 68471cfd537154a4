namespace Jallenix.Japanese;

/// <summary>
/// Represents a single Japanese travel phrase.
/// </summary>
/// <param name="StableKey">Stable phrase key.</param>
/// <param name="CategoryCode">Phrase category code.</param>
/// <param name="PromptText">Prompt text.</param>
/// <param name="AnswerText">Answer text.</param>
/// <param name="PronunciationText">Pronunciation hint.</param>
public sealed record JapaneseTravelPhrase(
    string StableKey,
    string CategoryCode,
    string PromptText,
    string AnswerText,
    string PronunciationText);
