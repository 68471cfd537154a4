namespace Jallenix.Models.Games;

/// <summary>
/// Represents a displayed review answer choice.
/// </summary>
public sealed record JallenixReviewChoice(
    string LearningItemStableKey,
    string DisplayText,
    bool IsCorrect);
