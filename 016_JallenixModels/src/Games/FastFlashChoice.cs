namespace Jallenix.Models.Games;

/// <summary>
/// Wrong choices are hidden in EliminationOrder; the correct choice has int.MaxValue.
/// </summary>
public sealed record FastFlashChoice(
    string LearningItemStableKey,
    string DisplayText,
    int EliminationOrder,
    bool IsCorrect);
