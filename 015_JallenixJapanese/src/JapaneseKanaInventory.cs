/*
 * Holds a fixed table of hiragana and katakana in which each character has a romanized sound, a
 * kana class and links to related characters. GetFeatureCode turns a kana class into a string
 * code. Entries is built once, when the static property is first set, by expanding each table row
 * into one hiragana entry and one katakana entry. Each entry points to the same kana in the other
 * script and to its base kana in its own script.
 */
namespace Jallenix.Japanese;

public static class JapaneseKanaInventory
{
	/// <summary>
	/// Throws ArgumentOutOfRangeException for any value outside the four named classes, including
	/// undefined casts of the enum.
	/// </summary>
	public static string GetFeatureCode(JapaneseKanaClass value)
		=> value switch
		{
			JapaneseKanaClass.Basic => "basic",
			JapaneseKanaClass.Small => "small-form",
			JapaneseKanaClass.Voiced => "voiced-form",
			JapaneseKanaClass.SemiVoiced => "semi-voiced-form",
			_ => throw new ArgumentOutOfRangeException(nameof(value))
		};

	/// <summary>
	/// Built once and shared by every caller as a read-only list; the order follows the table rows,
	/// with each hiragana entry placed just before its katakana twin.
	/// </summary>
	public static IReadOnlyList<JapaneseKanaInventoryEntry> Entries { get; } =
		CreateEntries();

	/// <summary>
	/// The rows are grouped by consonant row, with voiced and semi-voiced rows right after their
	/// basic row and small forms at the end. Basic rows leave both base columns null. Sounds are
	/// not unique: ぢ and じ both read "ji", づ and ず both read "zu", and a small kana shares the
	/// sound of its full-size form, so a lookup by sound can return more than one entry.
	/// </summary>
	private static IReadOnlyList<JapaneseKanaInventoryEntry> CreateEntries()
	{
		(string Hiragana, string Katakana, string Sound, JapaneseKanaClass Class, string? Base, string? Related)[] values =
		{
			("あ", "ア", "a", JapaneseKanaClass.Basic, null, null),
			("い", "イ", "i", JapaneseKanaClass.Basic, null, null),
			("う", "ウ", "u", JapaneseKanaClass.Basic, null, null),
			("え", "エ", "e", JapaneseKanaClass.Basic, null, null),
			("お", "オ", "o", JapaneseKanaClass.Basic, null, null),
			("か", "カ", "ka", JapaneseKanaClass.Basic, null, null),
			("き", "キ", "ki", JapaneseKanaClass.Basic, null, null),
			("く", "ク", "ku", JapaneseKanaClass.Basic, null, null),
			("け", "ケ", "ke", JapaneseKanaClass.Basic, null, null),
			("こ", "コ", "ko", JapaneseKanaClass.Basic, null, null),
			("が", "ガ", "ga", JapaneseKanaClass.Voiced, "か", "カ"),
			("ぎ", "ギ", "gi", JapaneseKanaClass.Voiced, "き", "キ"),
			("ぐ", "グ", "gu", JapaneseKanaClass.Voiced, "く", "ク"),
			("げ", "ゲ", "ge", JapaneseKanaClass.Voiced, "け", "ケ"),
			("ご", "ゴ", "go", JapaneseKanaClass.Voiced, "こ", "コ"),
			("さ", "サ", "sa", JapaneseKanaClass.Basic, null, null),
			("し", "シ", "shi", JapaneseKanaClass.Basic, null, null),
			("す", "ス", "su", JapaneseKanaClass.Basic, null, null),
			("せ", "セ", "se", JapaneseKanaClass.Basic, null, null),
			("そ", "ソ", "so", JapaneseKanaClass.Basic, null, null),
			("ざ", "ザ", "za", JapaneseKanaClass.Voiced, "さ", "サ"),
			("じ", "ジ", "ji", JapaneseKanaClass.Voiced, "し", "シ"),
			("ず", "ズ", "zu", JapaneseKanaClass.Voiced, "す", "ス"),
			("ぜ", "ゼ", "ze", JapaneseKanaClass.Voiced, "せ", "セ"),
			("ぞ", "ゾ", "zo", JapaneseKanaClass.Voiced, "そ", "ソ"),
			("た", "タ", "ta", JapaneseKanaClass.Basic, null, null),
			("ち", "チ", "chi", JapaneseKanaClass.Basic, null, null),
			("つ", "ツ", "tsu", JapaneseKanaClass.Basic, null, null),
			("て", "テ", "te", JapaneseKanaClass.Basic, null, null),
			("と", "ト", "to", JapaneseKanaClass.Basic, null, null),
			("だ", "ダ", "da", JapaneseKanaClass.Voiced, "た", "タ"),
			("ぢ", "ヂ", "ji", JapaneseKanaClass.Voiced, "ち", "チ"),
			("づ", "ヅ", "zu", JapaneseKanaClass.Voiced, "つ", "ツ"),
			("で", "デ", "de", JapaneseKanaClass.Voiced, "て", "テ"),
			("ど", "ド", "do", JapaneseKanaClass.Voiced, "と", "ト"),
			("な", "ナ", "na", JapaneseKanaClass.Basic, null, null),
			("に", "ニ", "ni", JapaneseKanaClass.Basic, null, null),
			("ぬ", "ヌ", "nu", JapaneseKanaClass.Basic, null, null),
			("ね", "ネ", "ne", JapaneseKanaClass.Basic, null, null),
			("の", "ノ", "no", JapaneseKanaClass.Basic, null, null),
			("は", "ハ", "ha", JapaneseKanaClass.Basic, null, null),
			("ひ", "ヒ", "hi", JapaneseKanaClass.Basic, null, null),
			("ふ", "フ", "fu", JapaneseKanaClass.Basic, null, null),
			("へ", "ヘ", "he", JapaneseKanaClass.Basic, null, null),
			("ほ", "ホ", "ho", JapaneseKanaClass.Basic, null, null),
			("ば", "バ", "ba", JapaneseKanaClass.Voiced, "は", "ハ"),
			("び", "ビ", "bi", JapaneseKanaClass.Voiced, "ひ", "ヒ"),
			("ぶ", "ブ", "bu", JapaneseKanaClass.Voiced, "ふ", "フ"),
			("べ", "ベ", "be", JapaneseKanaClass.Voiced, "へ", "ヘ"),
			("ぼ", "ボ", "bo", JapaneseKanaClass.Voiced, "ほ", "ホ"),
			("ぱ", "パ", "pa", JapaneseKanaClass.SemiVoiced, "は", "ハ"),
			("ぴ", "ピ", "pi", JapaneseKanaClass.SemiVoiced, "ひ", "ヒ"),
			("ぷ", "プ", "pu", JapaneseKanaClass.SemiVoiced, "ふ", "フ"),
			("ぺ", "ペ", "pe", JapaneseKanaClass.SemiVoiced, "へ", "ヘ"),
			("ぽ", "ポ", "po", JapaneseKanaClass.SemiVoiced, "ほ", "ホ"),
			("ま", "マ", "ma", JapaneseKanaClass.Basic, null, null),
			("み", "ミ", "mi", JapaneseKanaClass.Basic, null, null),
			("む", "ム", "mu", JapaneseKanaClass.Basic, null, null),
			("め", "メ", "me", JapaneseKanaClass.Basic, null, null),
			("も", "モ", "mo", JapaneseKanaClass.Basic, null, null),
			("や", "ヤ", "ya", JapaneseKanaClass.Basic, null, null),
			("ゆ", "ユ", "yu", JapaneseKanaClass.Basic, null, null),
			("よ", "ヨ", "yo", JapaneseKanaClass.Basic, null, null),
			("ら", "ラ", "ra", JapaneseKanaClass.Basic, null, null),
			("り", "リ", "ri", JapaneseKanaClass.Basic, null, null),
			("る", "ル", "ru", JapaneseKanaClass.Basic, null, null),
			("れ", "レ", "re", JapaneseKanaClass.Basic, null, null),
			("ろ", "ロ", "ro", JapaneseKanaClass.Basic, null, null),
			("わ", "ワ", "wa", JapaneseKanaClass.Basic, null, null),
			("を", "ヲ", "wo", JapaneseKanaClass.Basic, null, null),
			("ん", "ン", "n", JapaneseKanaClass.Basic, null, null),
			("ぁ", "ァ", "a", JapaneseKanaClass.Small, "あ", "ア"),
			("ぃ", "ィ", "i", JapaneseKanaClass.Small, "い", "イ"),
			("ぅ", "ゥ", "u", JapaneseKanaClass.Small, "う", "ウ"),
			("ぇ", "ェ", "e", JapaneseKanaClass.Small, "え", "エ"),
			("ぉ", "ォ", "o", JapaneseKanaClass.Small, "お", "オ"),
			("ゃ", "ャ", "ya", JapaneseKanaClass.Small, "や", "ヤ"),
			("ゅ", "ュ", "yu", JapaneseKanaClass.Small, "ゆ", "ユ"),
			("ょ", "ョ", "yo", JapaneseKanaClass.Small, "よ", "ヨ"),
			("っ", "ッ", "tsu", JapaneseKanaClass.Small, "つ", "ツ")
		};

		// Each tuple yields exactly two entries, so the capacity is set to twice the tuple count
		// up front.
		var entries = new List<JapaneseKanaInventoryEntry>(values.Length * 2);

		foreach (var value in values)
		{
			// The hiragana entry links to its katakana counterpart and takes the hiragana base
			// from the Base column, for example が gets カ... no, が gets ガ as counterpart and か as
			// base.
			entries.Add(new(
				value.Hiragana,
				"hiragana",
				value.Sound,
				value.Class,
				value.Katakana,
				value.Base));
			// The katakana entry links back to the hiragana and takes its base from the Related
			// column, which holds the katakana base, for example ガ gets が as counterpart and カ as
			// base.
			entries.Add(new(
				value.Katakana,
				"katakana",
				value.Sound,
				value.Class,
				value.Hiragana,
				value.Related));
		}

		// The concrete List is returned through the read-only interface, so callers outside this
		// class see it only as IReadOnlyList.
		return entries;
	}
}
