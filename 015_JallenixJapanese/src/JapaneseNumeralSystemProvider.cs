/*
 * Builds three fixed Japanese numeral systems (kanji, hiragana, katakana) once in a static list
 * and returns that same list to every caller. Each system starts as a space-separated word list,
 * and each word becomes a number form whose value is its position in that list.
 */
using Jallenix.Interface.Games;
using Jallenix.Models.Games;

namespace Jallenix.Japanese;

public sealed class JapaneseNumeralSystemProvider
    : INumeralSystemProvider
{
    /// <summary>
    /// Each list names zero through twenty in order, so it must keep exactly 21 space-separated
    /// words; a doubled space would add an empty form and shift every later value by one.
    /// </summary>
    private static readonly IReadOnlyList<NumeralSystem> Systems =
        Array.AsReadOnly(new[] {
            Create("ja:numbers:kanji",
                "kanji",
                "Japanese numerals · 一 二 三",
                "零 一 二 三 四 五 六 七 八 九 十 十一 十二 十三 十四 十五 十六 十七 十八 十九 二十"),
            Create("ja:numbers:hiragana",
                "hiragana",
                "Hiragana · いち に さん",
                "れい いち に さん よん ご ろく なな はち きゅう じゅう じゅういち じゅうに じゅうさん じゅうよん じゅうご じゅうろく じゅうなな じゅうはち じゅうきゅう にじゅう"),
            Create("ja:numbers:katakana",
                "katakana",
                "Katakana · イチ ニ サン",
                "レイ イチ ニ サン ヨン ゴ ロク ナナ ハチ キュウ ジュウ ジュウイチ ジュウニ ジュウサン ジュウヨン ジュウゴ ジュウロク ジュウナナ ジュウハチ ジュウキュウ ニジュウ")
        });

    public IReadOnlyList<NumeralSystem> GetSystems() => Systems;

    private static NumeralSystem Create(
        string code,
        string writingSystem,
        string name,
        string numbers)
    {
        // The split index becomes the value, so 十 at index 10 gets value 10; each form also
        // carries one stable key per Unicode scalar in lowercase hex, e.g. 十 yields
        // ja:grapheme:5341.
        return new NumeralSystem(
            code,
            "ja",
            writingSystem,
            name,
            Array.AsReadOnly(numbers.Split(' ').Select((text, value) => new NumberForm(
                value,
                text,
                Array.AsReadOnly(text.EnumerateRunes()
                    .Select(rune => $"ja:grapheme:{rune.Value:x}")
                    .ToArray()))).ToArray()));
    }
}
