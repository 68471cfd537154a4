namespace Jallenix.Models.Dictionary;

/// <summary>
/// One lexeme per row of the summary meaning search; MatchRank is 0 exact, 1 prefix, 2 contains.
/// </summary>
public sealed record LexemeSearchResult(
    string StableKey,
    string PrimaryForm,
    string PrimaryReading,
    IReadOnlyList<string> Glosses,
    int MatchRank,
    bool IsCommon);
