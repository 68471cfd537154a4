using Jallenix.Models.Writing;

namespace Jallenix.Models.Dictionary;

/// <summary>
/// One ranked search hit; a word carries its lexeme key, a character its grapheme key, and a word
/// merged with its single character carries both.
/// </summary>
public sealed record DictionarySearchResult(
    string Text,
    WritingSystem WritingSystem,
    IReadOnlyList<string> MatchingMeanings,
    string? LexemeStableKey,
    string? GraphemeStableKey,
    bool IsCommon);
