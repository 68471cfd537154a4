/*
 * Holds one review round's outcome: correctness, recall rating, and the expected and chosen item
 * keys.
 */
namespace Jallenix.Models.Games;

public sealed record JallenixReviewRoundResult(
    bool IsCorrect,
    int RecallRating,
    string CorrectItemStableKey,
    string SelectedItemStableKey);
