using Jallenix.Models.Writing;

namespace Jallenix.Models.Dictionary;

/// <summary>
/// One written form or reading of a lexeme whose meaning matched; LexemeFormId is null for
/// readings.
/// </summary>
public sealed record LexemeMeaningSearchResult(
    string LexemeStableKey,
    long? LexemeFormId,
    string Text,
    WritingSystem WritingSystem,
    IReadOnlyList<string> MatchingMeanings,
    IReadOnlyList<string> LinkedGraphemeStableKeys,
    int MatchRank,
    bool IsCommon,
    int RepresentationSortOrder);
