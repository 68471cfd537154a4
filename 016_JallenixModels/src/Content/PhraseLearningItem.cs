/*
 * Immutable phrase item holding prompt, answer, pronunciation and language codes.
 */
namespace Jallenix.Models.Content;

/// <summary>
/// Record equality compares ComponentStableKeys by reference, not by list contents.
/// </summary>
public sealed record PhraseLearningItem(
    string StableKey,
    string LanguageCode,
    string ExplanationLanguageCode,
    string PatternCode,
    string PromptText,
    string AnswerText,
    string PronunciationText,
    string WritingSystemCode,
    IReadOnlyList<string> ComponentStableKeys);
