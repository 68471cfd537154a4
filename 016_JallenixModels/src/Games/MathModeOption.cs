namespace Jallenix.Models.Games;

/// <summary>
/// A math practice mode with the name shown for it.
/// </summary>
public sealed record MathModeOption(
    MathPracticeMode Mode,
    string DisplayName);
