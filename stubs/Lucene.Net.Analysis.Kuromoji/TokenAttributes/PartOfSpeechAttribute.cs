// Stand-in for the NuGet package Lucene.Net.Analysis.Kuromoji, which is not served here. Written from the calls
// that 015's KuromojiJapaneseTokenizer makes; it is NOT a real morphological analyser (no dictionary, no lattice).
using Lucene.Net.Util;

namespace Lucene.Net.Analysis.Ja.TokenAttributes;

/// <summary>The IPADIC-style part of speech of a token, such as 名詞-一般 or 助詞-格助詞-一般.</summary>
public interface IPartOfSpeechAttribute : IAttribute
{
    string? GetPartOfSpeech();
}

/// <summary>
/// Implementation of <see cref="IPartOfSpeechAttribute"/>; Lucene's default attribute factory finds it by name
/// (IFooAttribute -> FooAttribute, same namespace and assembly). The tokenizer sets <see cref="Value"/>.
/// </summary>
public sealed class PartOfSpeechAttribute : Lucene.Net.Util.Attribute, IPartOfSpeechAttribute
{
    internal string? Value { get; set; }

    public string? GetPartOfSpeech() => Value;

    public override void Clear() => Value = null;

    public override void CopyTo(IAttribute target) => ((PartOfSpeechAttribute)target).Value = Value;
}
