namespace Jallenix.Models.Games;

/// <summary>
/// SelectedItemStableKey is null when the round timed out.
/// </summary>
public sealed record FastFlashRoundResult(
    bool IsCorrect,
    int Score,
    string CorrectItemStableKey,
    string? SelectedItemStableKey);
