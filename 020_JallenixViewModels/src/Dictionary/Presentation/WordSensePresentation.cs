/*
 * Wraps a word sense for display. It passes through the sort order, parts of speech and glosses,
 * and joins the glosses with "; " into one summary string.
 */
using Jallenix.Models.Dictionary;

namespace Jallenix.ViewModels.Dictionary.Presentation;

public sealed class WordSensePresentation
{
    private readonly WordSenseDetails _model;

    public WordSensePresentation(WordSenseDetails model)
    {
        _model = model;
    }

    public int SortOrder => _model.SortOrder;
    public IReadOnlyList<string> PartOfSpeech => _model.PartOfSpeech;
    public IReadOnlyList<string> Glosses => _model.Glosses;
    public string GlossSummary => string.Join("; ", _model.Glosses);
}
