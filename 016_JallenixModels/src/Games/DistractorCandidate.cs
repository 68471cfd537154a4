namespace Jallenix.Models.Games;

/// <summary>
/// A higher Rank is a stronger distractor; Source says where it came from, such as "confusion".
/// </summary>
public sealed record DistractorCandidate(
    string LearningItemStableKey,
    int Rank,
    string Source);
