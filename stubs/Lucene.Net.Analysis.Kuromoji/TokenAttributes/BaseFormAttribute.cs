// Stand-in for the NuGet package Lucene.Net.Analysis.Kuromoji, which is not served here. Written from the calls
// that 015's KuromojiJapaneseTokenizer makes; it is NOT a real morphological analyser (no dictionary, no lattice).
using Lucene.Net.Util;

namespace Lucene.Net.Analysis.Ja.TokenAttributes;

/// <summary>The dictionary (base) form of a token, or null when it has none.</summary>
public interface IBaseFormAttribute : IAttribute
{
    string? GetBaseForm();
}

/// <summary>
/// Implementation of <see cref="IBaseFormAttribute"/>; Lucene's default attribute factory finds it by name
/// (IFooAttribute -> FooAttribute, same namespace and assembly). The tokenizer sets <see cref="Value"/>.
/// </summary>
public sealed class BaseFormAttribute : Lucene.Net.Util.Attribute, IBaseFormAttribute
{
    internal string? Value { get; set; }

    public string? GetBaseForm() => Value;

    public override void Clear() => Value = null;

    public override void CopyTo(IAttribute target) => ((BaseFormAttribute)target).Value = Value;
}
