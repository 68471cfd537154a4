namespace Jallenix.Models.Games;

/// <summary>
/// Timing and pitch ratings from comparing a learner's attempt with the reference.
/// </summary>
/// <remarks>
/// <see cref="HasUsablePitchComparison"/> tells whether both sides had usable pitch data.
/// The raw timing ratio and pitch distance are optional.
/// </remarks>
public sealed record PronunciationComparisonResult(
    PronunciationRating TimingRating,
    PronunciationRating PitchRating,
    bool HasUsablePitchComparison,
    double? TimingRatio,
    double? PitchDistance);
