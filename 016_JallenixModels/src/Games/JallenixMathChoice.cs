namespace Jallenix.Models.Games;

/// <summary>
/// Represents a displayed math answer choice.
/// </summary>
public sealed record JallenixMathChoice(
    int Value,
    string DisplayText);
