using Jallenix.Models.Writing;

namespace Jallenix.Models.Dictionary;

/// <summary>
/// One character whose meaning matched; MatchRank is 0 exact, 1 prefix, 2 contains.
/// </summary>
public sealed record GraphemeMeaningSearchResult(
    string GraphemeStableKey,
    string Text,
    WritingSystem WritingSystem,
    IReadOnlyList<string> MatchingMeanings,
    int MatchRank,
    int SortOrder);
