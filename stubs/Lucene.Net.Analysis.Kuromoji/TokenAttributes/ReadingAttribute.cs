// Stand-in for the NuGet package Lucene.Net.Analysis.Kuromoji, which is not served here. Written from the calls
// that 015's KuromojiJapaneseTokenizer makes; it is NOT a real morphological analyser (no dictionary, no lattice).
using Lucene.Net.Util;

namespace Lucene.Net.Analysis.Ja.TokenAttributes;

/// <summary>The katakana reading of a token, or null when it has none (kanji, Latin, digits, symbols).</summary>
public interface IReadingAttribute : IAttribute
{
    string? GetReading();
}

/// <summary>
/// Implementation of <see cref="IReadingAttribute"/>; Lucene's default attribute factory finds it by name
/// (IFooAttribute -> FooAttribute, same namespace and assembly). The tokenizer sets <see cref="Value"/>.
/// </summary>
public sealed class ReadingAttribute : Lucene.Net.Util.Attribute, IReadingAttribute
{
    internal string? Value { get; set; }

    public string? GetReading() => Value;

    public override void Clear() => Value = null;

    public override void CopyTo(IAttribute target) => ((ReadingAttribute)target).Value = Value;
}
