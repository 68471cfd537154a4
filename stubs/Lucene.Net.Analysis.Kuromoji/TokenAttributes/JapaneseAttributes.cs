// Stand-in for the NuGet package Lucene.Net.Analysis.Kuromoji, which is not served here. Written from the calls
// that 015's KuromojiJapaneseTokenizer makes; it is NOT a real morphological analyser (no dictionary, no lattice).
using Lucene.Net.Util;

namespace Lucene.Net.Analysis.Ja.TokenAttributes;

// Each attribute class is found by Lucene's default attribute factory from its interface's name
// (IFooAttribute -> FooAttribute, same namespace and assembly); the tokenizer sets Value.

/// <summary>The dictionary (base) form of a token, or null when it has none.</summary>
public interface IBaseFormAttribute : IAttribute
{
    string? GetBaseForm();
}

public sealed class BaseFormAttribute : Lucene.Net.Util.Attribute, IBaseFormAttribute
{
    internal string? Value { get; set; }

    public string? GetBaseForm() => Value;

    public override void Clear() => Value = null;

    public override void CopyTo(IAttribute target) => ((BaseFormAttribute)target).Value = Value;
}

/// <summary>The IPADIC-style part of speech of a token, such as 名詞-一般 or 助詞-格助詞-一般.</summary>
public interface IPartOfSpeechAttribute : IAttribute
{
    string? GetPartOfSpeech();
}

public sealed class PartOfSpeechAttribute : Lucene.Net.Util.Attribute, IPartOfSpeechAttribute
{
    internal string? Value { get; set; }

    public string? GetPartOfSpeech() => Value;

    public override void Clear() => Value = null;

    public override void CopyTo(IAttribute target) => ((PartOfSpeechAttribute)target).Value = Value;
}

/// <summary>The katakana reading of a token, or null when it has none (kanji, Latin, digits, symbols).</summary>
public interface IReadingAttribute : IAttribute
{
    string? GetReading();
}

public sealed class ReadingAttribute : Lucene.Net.Util.Attribute, IReadingAttribute
{
    internal string? Value { get; set; }

    public string? GetReading() => Value;

    public override void Clear() => Value = null;

    public override void CopyTo(IAttribute target) => ((ReadingAttribute)target).Value = Value;
}
