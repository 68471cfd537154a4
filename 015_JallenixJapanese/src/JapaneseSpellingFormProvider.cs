/*
 * Turns a kana pronunciation into up to two spelling forms, hiragana then katakana, each split
 * into one tile per character with a stable key, and supplies filler tiles from the kana
 * inventory. Conversion shifts characters between the two kana blocks and drops whitespace and
 * punctuation. Any other character abandons the whole text, and that script then gets no form.
 */
using System.Text;
using Jallenix.Interface.Games;
using Jallenix.Models.Games;

namespace Jallenix.Japanese;

public sealed class JapaneseSpellingFormProvider
    : ISpellingFormProvider
{
    public IReadOnlyList<SpellingForm> GetForms(string pronunciationText)
    {
        if (string.IsNullOrWhiteSpace(pronunciationText))
        {
            return Array.Empty<SpellingForm>();
        }

        var normalized = pronunciationText.Normalize(NormalizationForm.FormKC);
        string hiragana = Convert(normalized, toKatakana: false);
        string katakana = Convert(normalized, toKatakana: true);
        var forms = new List<SpellingForm>(capacity: 2);
        AddForm(forms, "hiragana", hiragana);
        AddForm(forms, "katakana", katakana);
        return forms;
    }

    public IReadOnlyList<string> GetFillerTiles(
        string writingSystemCode,
        SpellItTileEligibility? eligibility = null)
    {
        // When eligibility or its codes are null, only basic-class kana are offered; an empty
        // allowed list yields no filler tiles at all.
        var allowed = (eligibility?.AllowedFeatureCodes ??
                new[] { JapaneseSpellingFeatureCodes.Basic })
            .ToHashSet(StringComparer.Ordinal);

        return JapaneseKanaInventory.Entries
            .Where(entry => entry.WritingSystemCode == writingSystemCode)
            .Where(entry => allowed.Contains(
                JapaneseKanaInventory.GetFeatureCode(entry.Class)))
            .Select(entry => entry.Character)
            .ToArray();
    }

    private static void AddForm(
        List<SpellingForm> forms,
        string code,
        string value)
    {
        var tiles = value.EnumerateRunes().Select(rune => rune.ToString()).ToArray();
        // An empty conversion means the text held a non-kana character; the hiragana form also
        // rejects the long-vowel mark ー, so a pronunciation such as ラーメン yields only the katakana
        // form.
        if (tiles.Length == 0 || tiles.Any(tile => !IsKanaTile(tile, code)))
        {
            return;
        }

        forms.Add(new SpellingForm(
            code,
            tiles,
            tiles.Select(ToStableKey).ToArray()));
    }

    private static string Convert(string value, bool toKatakana)
    {
        var result = new StringBuilder();
        foreach (var rune in value.EnumerateRunes())
        {
            int current = rune.Value;
            // The blocks are 0x60 apart: か (0x304B) becomes カ (0x30AB) when converting to
            // katakana.
            if (toKatakana && current is >= 0x3041 and <= 0x3096)
            {
                current += 0x60;
            }
            else if (!toKatakana && current is >= 0x30a1 and <= 0x30f6)
            {
                current -= 0x60;
            }

            // The long-vowel mark is kept in both directions; AddForm decides whether the result
            // is valid for the target script.
            if (current == 0x30fc ||
                current is >= 0x3041 and <= 0x3096 or >= 0x30a1 and <= 0x30f6)
            {
                result.Append(char.ConvertFromUtf32(current));
                continue;
            }

            // Whitespace and punctuation such as 、 are dropped, so the result's tiles hold only
            // kana.
            if (Rune.IsWhiteSpace(rune) || Rune.IsPunctuation(rune))
            {
                continue;
            }

            // Any other character, e.g. a kanji or a Latin letter, discards the whole conversion
            // rather than just that character.
            return string.Empty;
        }

        return result.ToString();
    }

    private static bool IsKanaTile(string tile, string code)
    {
        // AddForm builds each tile from exactly one rune, so Single always finds one element here.
        int value = tile.EnumerateRunes().Single().Value;
        return code == "hiragana"
            ? value is >= 0x3041 and <= 0x3096
            : value is (>= 0x30a1 and <= 0x30f6 or 0x30fc);
    }

    /// <summary>
    /// Uses the same lowercase-hex key format as the numeral forms, so the tile ア gives
    /// ja:grapheme:30a2.
    /// </summary>
    private static string ToStableKey(string tile)
    {
        int value = tile.EnumerateRunes().Single().Value;
        return $"ja:grapheme:{value:x}";
    }
}
