// Stand-in for the NuGet package Lucene.Net.Analysis.Kuromoji, which is not served here. Written from the calls
// that 015's KuromojiJapaneseTokenizer makes; it is NOT a real morphological analyser (no dictionary, no lattice).
using Lucene.Net.Analysis.Ja.Dict;
using Lucene.Net.Analysis.Ja.TokenAttributes;
using Lucene.Net.Analysis.TokenAttributes;

namespace Lucene.Net.Analysis.Ja;

/// <summary>The segmentation mode 015 asks for; this stand-in has no other.</summary>
public enum JapaneseTokenizerMode
{
    SEARCH
}

/// <summary>
/// Splits Japanese text by script runs and a closed list of particles and auxiliaries (see
/// <see cref="JapaneseSegmenter"/>), and sets term, base form, part of speech and reading. The whole input is read on <see cref="Reset"/>.
/// </summary>
public sealed class JapaneseTokenizer : Tokenizer
{
    private readonly bool _discardPunctuation;
    private readonly ICharTermAttribute _term;
    private readonly BaseFormAttribute _baseForm;
    private readonly PartOfSpeechAttribute _partOfSpeech;
    private readonly ReadingAttribute _reading;
    private string _text = "";
    private List<Morpheme> _morphemes = [];
    private int _next;

    /// <summary>
    /// The user dictionary is ignored (callers pass null). The mode is ignored too: the real SEARCH mode splits
    /// long compounds, but this stand-in has no dictionary to split them with, so kanji runs stay whole.
    /// Punctuation and symbol tokens (記号-*) are dropped when <paramref name="discardPunctuation"/> is true.
    /// </summary>
    public JapaneseTokenizer(
        TextReader input,
        UserDictionary? userDictionary,
        bool discardPunctuation,
        JapaneseTokenizerMode mode)
        : base(input)
    {
        _discardPunctuation = discardPunctuation;
        _term = AddAttribute<ICharTermAttribute>();
        _baseForm = (BaseFormAttribute)AddAttribute<IBaseFormAttribute>();
        _partOfSpeech = (PartOfSpeechAttribute)AddAttribute<IPartOfSpeechAttribute>();
        _reading = (ReadingAttribute)AddAttribute<IReadingAttribute>();
    }

    public override void Reset()
    {
        base.Reset();
        _text = m_input.ReadToEnd();
        _morphemes = JapaneseSegmenter.Segment(_text)
            .Where(m => !_discardPunctuation || !m.PartOfSpeech.StartsWith("記号", StringComparison.Ordinal))
            .ToList();
        _next = 0;
    }

    public override bool IncrementToken()
    {
        if (_next >= _morphemes.Count)
        {
            return false;
        }

        ClearAttributes();
        var morpheme = _morphemes[_next++];
        _term.SetEmpty().Append(_text[morpheme.Start..morpheme.End]);
        _baseForm.Value = morpheme.BaseForm;
        _partOfSpeech.Value = morpheme.PartOfSpeech;
        _reading.Value = morpheme.Reading;
        return true;
    }
}
