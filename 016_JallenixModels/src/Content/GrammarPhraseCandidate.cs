/*
 * Immutable record pairing a phrase's surface, pattern code and component dictionary forms.
 */
namespace Jallenix.Models.Content;

public sealed record GrammarPhraseCandidate(
    string Surface,
    string? Pronunciation,
    string PatternCode,
    IReadOnlyList<string> ComponentDictionaryForms
);
