/*
 * Checks the Japanese-specific parts directly, without an app. It covers exact-case skill codes
 * and which are visible, how speech results are folded before matching, the numeral systems for 0
 * to 20 and how words split into spelling tiles.
 */
using Jallenix.Interface.Learning;
using Jallenix.Japanese;
using Jallenix.Models.Games;

namespace Jallenix.Tests;

public class JapaneseTests
{
    [Fact]
    public void SkillCodesAreExactAndWritingIsHidden()
    {
        Assert.True(SkillCodes.IsSupported("writing"));
        // Codes are compared exactly, so a capitalised code is unsupported.
        Assert.False(SkillCodes.IsSupported("Reading"));
        Assert.False(SkillCodes.IsLearnerVisible("writing"));
        Assert.True(SkillCodes.IsLearnerVisible("speaking"));
    }

    [Fact]
    public void MatcherFoldsKatakanaWidthAndPunctuationButNeverMatchesInterimResults()
    {
        var matcher = new JapaneseSpeechRecognitionMatcher();
        // Half-width katakana with a trailing full stop, checked against a hiragana expectation.
        var final = new SpeechRecognitionResult("ｲﾇ。", []);

        Assert.True(matcher.IsMatch(["いぬ"], final));
        // When the main text misses, the result can still match through an alternative.
        Assert.True(matcher.IsMatch(["いぬ"], new SpeechRecognitionResult("ねこ", [new("イヌ！")])));
        // The same text marked interim never matches.
        Assert.False(matcher.IsMatch(["いぬ"], final with { IsFinal = false }));
        // An expectation that is only punctuation does not match empty text.
        Assert.False(matcher.IsMatch(["。"], new SpeechRecognitionResult("", [])));
    }

    [Fact]
    public void NumeralSystemsSpellZeroToTwentyWithGraphemeKeys()
    {
        var systems = new JapaneseNumeralSystemProvider().GetSystems();

        Assert.Equal(["ja:numbers:kanji", "ja:numbers:hiragana", "ja:numbers:katakana"], systems.Select(system => system.Code));
        Assert.All(systems, system => Assert.Equal(Enumerable.Range(0, 21), system.Numbers.Select(number => number.Value)));
        // Numbers start at 0, so index 12 is value 12; its keys follow its characters in order.
        var twelve = systems[0].Numbers[12];
        Assert.Equal("十二", twelve.Text);
        Assert.Equal(["ja:grapheme:5341", "ja:grapheme:4e8c"], twelve.LearningItemStableKeys);
    }

    [Fact]
    public void SpellingFormsAndFillerTilesFollowTheScriptAndEligibility()
    {
        var provider = new JapaneseSpellingFormProvider();

        Assert.Equal(["hiragana", "katakana"], provider.GetForms("ねこ").Select(form => form.WritingSystemCode));
        var coffee = Assert.Single(provider.GetForms("コーヒー"));
        // The long-vowel mark is a tile of its own.
        Assert.Equal(["コ", "ー", "ヒ", "ー"], coffee.Tiles);
        Assert.Empty(provider.GetForms("猫"));
        // Small kana are left out of filler tiles unless Any eligibility is asked for.
        Assert.DoesNotContain("ゃ", provider.GetFillerTiles("hiragana"));
        Assert.Contains("ゃ", provider.GetFillerTiles("hiragana", SpellItTileEligibility.Any));
    }
}
