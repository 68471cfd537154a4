// Stand-in for the NuGet package Lucene.Net.Analysis.Kuromoji, which is not served here. Written from the calls
// that 015's KuromojiJapaneseTokenizer makes; it is NOT a real morphological analyser (no dictionary, no lattice).

namespace Lucene.Net.Analysis.Ja.Dict;

/// <summary>A user dictionary; this stand-in has none to offer, so callers pass null.</summary>
public sealed class UserDictionary
{
    private UserDictionary()
    {
    }
}
