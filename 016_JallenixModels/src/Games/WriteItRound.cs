/*
 * Immutable writing round: item key, text, prompt, optional pronunciation and a stroke list.
 */
namespace Jallenix.Models.Games;

public sealed record WriteItRound(
    string LearningItemStableKey,
    string Text,
    string PromptText,
    string? PronunciationText,
    IReadOnlyList<WriteItStroke> Strokes);
