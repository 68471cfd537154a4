/*
 * Holds one beginner expression as an immutable record of five strings, compared by value across
 * all of them.
 */
namespace Jallenix.Japanese;

public sealed record JapaneseBeginnerExpression(
    string StableKey,
    string CategoryCode,
    string PromptText,
    string AnswerText,
    string PronunciationText);
