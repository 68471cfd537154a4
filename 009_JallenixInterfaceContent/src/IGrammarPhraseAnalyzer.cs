/*
 * Finds grammar phrase candidates in a tokenized sentence and composes a meaning for each one,
 * with each analyzer tied to a single language code.
 */
using Jallenix.Models.Content;

namespace Jallenix.Interface.Content;

public interface IGrammarPhraseAnalyzer
{
    string LanguageCode { get; }

    IReadOnlyList<GrammarPhraseCandidate> FindCandidates(IReadOnlyList<TextToken> sentenceTokens);

    /// <summary>
    /// Takes one meaning per component, any of which may be null, and may return null itself.
    /// </summary>
    string? ComposeMeaning(
        GrammarPhraseCandidate candidate,
        IReadOnlyList<string?> componentMeanings,
        string? explanationLanguageCode);
}
