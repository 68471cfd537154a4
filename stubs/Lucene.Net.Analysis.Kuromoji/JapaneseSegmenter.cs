// Stand-in for the NuGet package Lucene.Net.Analysis.Kuromoji, which is not served here. Written from the calls
// that 015's KuromojiJapaneseTokenizer makes; it is NOT a real morphological analyser (no dictionary, no lattice).
namespace Lucene.Net.Analysis.Ja;

/// <summary>A token as [Start, End) in the input, with its IPADIC-style part of speech, base form and reading.</summary>
internal readonly record struct Morpheme(int Start, int End, string PartOfSpeech, string? BaseForm, string? Reading);

/// <summary>
/// Rules, in order:
/// 1. The text is cut into runs of one script: kanji (with 々), hiragana, katakana (with ー), letters, digits;
///    whitespace only separates; each symbol or punctuation character is its own token.
/// 2. A hiragana run right after a kanji run gives it okurigana: the hiragana up to the first place where a
///    function word (the closed list below) starts joins the kanji token (食べ|ている, 好き|です, 犬|の).
/// 3. Right after a kanji/katakana/letter/digit token, function words are then taken greedily (longest first)
///    from the start of the run; いる/い/ある/あり count only right after て or で.
/// 4. What is left is stripped of function words greedily from its end; any rest is one 名詞-一般 token.
/// 5. A kanji token followed by て/た/ます/まし/ない (or by で after ん/い) is 動詞-自立; otherwise with okurigana
///    ending in い it is 形容詞-自立, ending in an u-row kana 動詞-自立, else 名詞-一般. Verb base forms are
///    guessed: e-row ending or kanji alone + る (食べ→食べる), i-row ending → u-row (飲み→飲む).
/// </summary>
internal static class JapaneseSegmenter
{
    private enum Script { Space, Kanji, Hiragana, Katakana, Letter, Digit, Symbol }

    private static readonly Dictionary<string, (string Pos, string Base)> FunctionWords = Build(
        ("助詞-係助詞", "は も"),
        ("助詞-格助詞-一般", "が を に で と へ から まで より"),
        ("助詞-連体化", "の"),
        ("助詞-並立助詞", "や"),
        ("助詞-終助詞", "か よ ね"),
        ("助詞-接続助詞", "て"),
        ("助動詞", "です ます だ た ない でし:です まし:ます だっ:だ"));

    private static readonly Dictionary<string, (string Pos, string Base)> HelperVerbs =
        Build(("動詞-非自立", "いる い:いる ある あり:ある"));

    private const string ERow = "えけげせぜてでねへべぺめれ", IRow = "きぎしちにびみり", URow = "くぐすつぬぶむる";

    public static List<Morpheme> Segment(string text)
    {
        var result = new List<Morpheme>();
        for (int start = 0, end; start < text.Length; start = end)
        {
            var script = Classify(text, start);
            end = start + Width(text, start);
            while (script != Script.Symbol && end < text.Length && Classify(text, end) == script)
            {
                end += Width(text, end);
            }

            var surface = text[start..end];
            switch (script)
            {
                case Script.Hiragana: SplitHiragana(text, start, end, result); break;
                case Script.Katakana: result.Add(new(start, end, "名詞-一般", surface, surface)); break;
                case Script.Digit: result.Add(new(start, end, "名詞-数", surface, null)); break;
                case Script.Kanji or Script.Letter: result.Add(new(start, end, "名詞-一般", surface, null)); break;
                case Script.Symbol:
                    var pos = surface switch { "。" => "記号-句点", "、" => "記号-読点", _ => "記号-一般" };
                    result.Add(new(start, end, pos, surface, null));
                    break;
            }
        }

        for (var k = 0; k < result.Count; k++)
        {
            if (Classify(text, result[k].Start) == Script.Kanji)
            {
                result[k] = ClassifyKanjiToken(text, result[k], k + 1 < result.Count ? result[k + 1] : null);
            }
        }
        return result;
    }

    private static void SplitHiragana(string text, int start, int end, List<Morpheme> result)
    {
        var i = start;
        Morpheme? previous = result.Count > 0 && result[^1].End == start ? result[^1] : null;
        var afterContent = previous is { } p && !p.PartOfSpeech.StartsWith("記号", StringComparison.Ordinal);
        if (afterContent && Classify(text, previous!.Value.Start) == Script.Kanji)
        {
            while (i < end && Match(text, i, end, afterTe: false) is null)
            {
                i++;
            }
            result[^1] = previous.Value with { End = i };
        }

        while (afterContent && i < end &&
               Match(text, i, end, afterTe: result[^1].End == i && text[result[^1].Start..i] is "て" or "で")
               is { } lead)
        {
            result.Add(new(i, i + lead.Length, lead.Pos, lead.Base, ToKatakana(text.Substring(i, lead.Length))));
            i += lead.Length;
        }

        var tail = new List<Morpheme>();
        var j = end;
        while (j > i && MatchEnding(text, i, j) is { } last)
        {
            tail.Add(new(j - last.Length, j, last.Pos, last.Base, ToKatakana(text[(j - last.Length)..j])));
            j -= last.Length;
        }
        if (j > i)
        {
            result.Add(new(i, j, "名詞-一般", text[i..j], ToKatakana(text[i..j])));
        }
        tail.Reverse();
        result.AddRange(tail);
    }

    /// <summary>The longest function word starting at <paramref name="i"/> (helper verbs only after て/で).</summary>
    private static (int Length, string Pos, string Base)? Match(string text, int i, int end, bool afterTe)
    {
        for (var length = Math.Min(2, end - i); length > 0; length--)
        {
            var word = text.Substring(i, length);
            if ((afterTe && HelperVerbs.TryGetValue(word, out var entry)) || FunctionWords.TryGetValue(word, out entry))
            {
                return (length, entry.Pos, entry.Base);
            }
        }
        return null;
    }

    /// <summary>The longest function word ending at <paramref name="j"/> and starting at or after <paramref name="i"/>.</summary>
    private static (int Length, string Pos, string Base)? MatchEnding(string text, int i, int j)
    {
        for (var length = Math.Min(2, j - i); length > 0; length--)
        {
            var s = j - length;
            if (Match(text, s, j, afterTe: s > i && text[s - 1] is 'て' or 'で') is { } m && m.Length == length)
            {
                return m;
            }
        }
        return null;
    }

    private static Morpheme ClassifyKanjiToken(string text, Morpheme token, Morpheme? next)
    {
        var surface = text[token.Start..token.End];
        var last = surface[^1];
        var okurigana = Classify(text, token.End - 1) == Script.Hiragana;
        var following = next is { } n && n.Start == token.End ? text[n.Start..n.End] : null;
        var pos = following is "て" or "た" or "ます" or "まし" or "ない" || (following == "で" && last is 'ん' or 'い')
            ? "動詞-自立"
            : !okurigana ? "名詞-一般" : last == 'い' ? "形容詞-自立" : URow.Contains(last) || last == 'う' ? "動詞-自立" : "名詞-一般";
        var baseForm = pos != "動詞-自立" ? surface
            : !okurigana || ERow.Contains(last) ? surface + "る"
            : IRow.IndexOf(last) is >= 0 and var x ? surface[..^1] + URow[x]
            : surface;
        return token with { PartOfSpeech = pos, BaseForm = baseForm };
    }

    private static Script Classify(string s, int i)
    {
        int c = char.IsSurrogatePair(s, i) ? char.ConvertToUtf32(s, i) : s[i];
        return c switch
        {
            _ when char.IsWhiteSpace(s, i) => Script.Space,
            0x3005 or (>= 0x3400 and <= 0x4DBF) or (>= 0x4E00 and <= 0x9FFF) or (>= 0xF900 and <= 0xFAFF)
                or (>= 0x20000 and <= 0x3FFFF) => Script.Kanji,
            >= 0x3041 and <= 0x309F => Script.Hiragana,
            (>= 0x30A1 and <= 0x30FA) or (>= 0x30FC and <= 0x30FF) or (>= 0x31F0 and <= 0x31FF)
                or (>= 0xFF66 and <= 0xFF9F) => Script.Katakana,
            _ when char.IsDigit(s, i) => Script.Digit,
            _ when char.IsLetter(s, i) => Script.Letter,
            _ => Script.Symbol
        };
    }

    private static int Width(string s, int i) => char.IsSurrogatePair(s, i) ? 2 : 1;

    /// <summary>Hiragana to katakana by the code-point offset 0x60; other characters stay.</summary>
    private static string ToKatakana(string s) =>
        string.Concat(s.Select(c => c is (>= 'ぁ' and <= 'ゖ') or 'ゝ' or 'ゞ' ? (char)(c + 0x60) : c));

    private static Dictionary<string, (string Pos, string Base)> Build(params (string Pos, string Words)[] groups) =>
        groups.SelectMany(g => g.Words.Split(' ').Select(w => w.Split(':'))
                .Select(parts => (Word: parts[0], g.Pos, Base: parts.Length > 1 ? parts[1] : parts[0])))
            .ToDictionary(e => e.Word, e => (e.Pos, e.Base));
}
