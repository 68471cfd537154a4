/*
 * Wraps a dictionary search result for display. It passes its fields through, joins the matching
 * meanings with "; ", and allows navigation when either stable key is present.
 */
using Jallenix.Models.Dictionary;

namespace Jallenix.ViewModels.Dictionary.Presentation;

public sealed class SearchResultPresentation
{
    private readonly DictionarySearchResult _model;

    public SearchResultPresentation(DictionarySearchResult model)
    {
        _model = model;
    }

    public string Text => _model.Text;
    public string? LexemeStableKey => _model.LexemeStableKey;
    public string? GraphemeStableKey => _model.GraphemeStableKey;
    public string WritingSystemName => _model.WritingSystem.Name;
    /// <summary>
    /// A result that has only a grapheme key can still navigate.
    /// </summary>
    public bool CanNavigate => LexemeStableKey is not null || GraphemeStableKey is not null;
    public IReadOnlyList<string> MatchingMeanings => _model.MatchingMeanings;
    public bool IsCommon => _model.IsCommon;
    public string MeaningSummary => string.Join("; ", _model.MatchingMeanings);
}
