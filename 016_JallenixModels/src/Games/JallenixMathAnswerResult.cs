namespace Jallenix.Models.Games;

/// <summary>
/// Represents the result of answering a Jallenix math round.
/// </summary>
public sealed record JallenixMathAnswerResult(
    bool IsCorrect,
    string CompletedEquation);
