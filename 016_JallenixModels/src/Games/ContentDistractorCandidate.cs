namespace Jallenix.Models.Games;

/// <summary>
/// A content item compatible with a target, with the component counts the two share.
/// </summary>
public sealed record ContentDistractorCandidate(
    string StableKey,
    int SharedComponentCount,
    int TargetComponentCount,
    int CandidateComponentCount,
    bool SharesRadical);
