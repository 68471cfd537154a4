/*
 * Splits Japanese text into tokens with Lucene.Net's Kuromoji-based JapaneseTokenizer, recording
 * each token's surface, dictionary form, reading and part of speech. The part-of-speech string is
 * then mapped to a grammatical role and a category. A second pass over the finished list corrects
 * roles that depend on neighbouring tokens, such as negation or volitional endings after verbs and
 * the verb stem なっ.
 */
using System.IO;
using Jallenix.Interface.Content;
using Jallenix.Models.Content;
using Lucene.Net.Analysis.Ja;
using Lucene.Net.Analysis.Ja.TokenAttributes;
using Lucene.Net.Analysis.TokenAttributes;

namespace Jallenix.Japanese;

public sealed class KuromojiJapaneseTokenizer : ITextTokenizer
{
    public string LanguageCode => "ja";

    public IReadOnlyList<TextToken> Tokenize(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return Array.Empty<TextToken>();
        }

        using var reader = new StringReader(text);
        // No user dictionary is passed, and punctuation tokens are discarded by the tokenizer, so
        // they never reach the role mapping.
        using var tokenizer = new JapaneseTokenizer(
            reader,
            null,
            discardPunctuation: true,
            JapaneseTokenizerMode.SEARCH);
        // Attributes are added before Reset and are updated in place on each IncrementToken, so
        // their values must be read inside the loop before advancing.
        var term = tokenizer.AddAttribute<ICharTermAttribute>();
        var baseForm = tokenizer.AddAttribute<IBaseFormAttribute>();
        var partOfSpeech = tokenizer.AddAttribute<IPartOfSpeechAttribute>();
        var reading = tokenizer.AddAttribute<IReadingAttribute>();

        var tokens = new List<TextToken>();
        // The Lucene token stream contract requires Reset before the first IncrementToken and End
        // after the last, in that order.
        tokenizer.Reset();
        while (tokenizer.IncrementToken())
        {
            var surface = term.ToString();
            if (surface.Length == 0)
            {
                continue;
            }

            // When the tokenizer reports no base form, the surface is used as the dictionary form,
            // so later rules can always compare it.
            var dictionaryForm = baseForm.GetBaseForm();
            if (string.IsNullOrWhiteSpace(dictionaryForm))
            {
                dictionaryForm = surface;
            }
            var featurePartOfSpeech = partOfSpeech.GetPartOfSpeech();

            // The reading is passed through as the tokenizer gives it and may be null.
            tokens.Add(new TextToken(
                surface,
                dictionaryForm,
                MapRole(featurePartOfSpeech, dictionaryForm),
                MapCategory(featurePartOfSpeech),
                reading.GetReading()));
        }
        tokenizer.End();

        return ClassifyContext(tokens);
    }

    /// <summary>
    /// Checks run in a fixed order and the first hit wins; part-of-speech strings are hyphen-joined
    /// paths such as 名詞-固有名詞-人名-姓, so StartsWith tests the top level while ContainsFeature matches
    /// any level, and a proper-noun feature outranks every other rule.
    /// </summary>
    private static TextTokenRole MapRole(
        string? partOfSpeech,
        string dictionaryForm)
    {
        if (ContainsFeature(partOfSpeech, "固有名詞") ||
            ContainsFeature(partOfSpeech, "人名"))
        {
            return TextTokenRole.ProperName;
        }

        if (partOfSpeech?.StartsWith("感動詞", StringComparison.Ordinal) == true)
        {
            return TextTokenRole.Interjection;
        }

        if (partOfSpeech?.StartsWith("助詞", StringComparison.Ordinal) == true)
        {
            return TextTokenRole.Particle;
        }

        // の or ん tagged as particles already returned Particle above; only their noun-tagged uses
        // reach here and become nominalizers.
        if (dictionaryForm == "の" &&
            partOfSpeech?.StartsWith("名詞", StringComparison.Ordinal) == true)
        {
            return TextTokenRole.Nominalizer;
        }

        if (dictionaryForm == "ん" &&
            partOfSpeech?.StartsWith("名詞", StringComparison.Ordinal) == true)
        {
            return TextTokenRole.Nominalizer;
        }

        // Among auxiliary verbs only だ becomes a copula; others such as ます or です fall to
        // Auxiliary.
        if (partOfSpeech?.StartsWith("助動詞", StringComparison.Ordinal) == true)
        {
            return dictionaryForm == "だ"
                ? TextTokenRole.Copula
                : TextTokenRole.Auxiliary;
        }

        // Dependent verbs, such as the いる in 食べている, count as auxiliaries rather than lexical
        // verbs.
        if (partOfSpeech?.StartsWith("動詞", StringComparison.Ordinal) == true &&
            ContainsFeature(partOfSpeech, "非自立"))
        {
            return TextTokenRole.Auxiliary;
        }

        if (partOfSpeech?.StartsWith("記号", StringComparison.Ordinal) == true)
        {
            return TextTokenRole.Symbol;
        }

        return TextTokenRole.Lexical;
    }

    /// <summary>
    /// Order matters because pronouns and numbers are subtypes of 名詞: 名詞-代名詞-一般 gives Pronoun and
    /// 名詞-数 gives Number, and both must be tested before the plain noun check, which would catch
    /// them first.
    /// </summary>
    private static TextTokenCategory MapCategory(string? partOfSpeech)
    {
        if (partOfSpeech?.StartsWith("名詞", StringComparison.Ordinal) == true &&
            ContainsFeature(partOfSpeech, "代名詞"))
        {
            return TextTokenCategory.Pronoun;
        }

        if (partOfSpeech?.StartsWith("名詞-数", StringComparison.Ordinal) == true)
        {
            return TextTokenCategory.Number;
        }

        if (partOfSpeech?.StartsWith("名詞", StringComparison.Ordinal) == true)
        {
            return TextTokenCategory.Noun;
        }

        if (partOfSpeech?.StartsWith("接頭詞", StringComparison.Ordinal) == true)
        {
            return TextTokenCategory.Prefix;
        }

        if (partOfSpeech?.StartsWith("動詞", StringComparison.Ordinal) == true)
        {
            return TextTokenCategory.Verb;
        }

        if (partOfSpeech?.StartsWith("形容詞", StringComparison.Ordinal) == true)
        {
            return TextTokenCategory.Adjective;
        }

        if (partOfSpeech?.StartsWith("副詞", StringComparison.Ordinal) == true)
        {
            return TextTokenCategory.Adverb;
        }

        if (partOfSpeech?.StartsWith("接続詞", StringComparison.Ordinal) == true)
        {
            return TextTokenCategory.Conjunction;
        }

        return TextTokenCategory.Other;
    }

    private static bool ContainsFeature(
        string? partOfSpeech,
        string feature) =>
        partOfSpeech?.Contains(feature, StringComparison.Ordinal) == true;

    /// <summary>
    /// Rules run left to right over a copy, so a check on the previous token sees its already
    /// adjusted role, and each token takes at most one adjustment.
    /// </summary>
    private static IReadOnlyList<TextToken> ClassifyContext(
        IReadOnlyList<TextToken> tokens)
    {
        var result = tokens.ToArray();
        for (int i = 0; i < result.Length; i++)
        {
            var current = result[i];
            // なっ with no following て or た, including at the end of the text, is marked as a
            // fragment.
            if (current.DictionaryForm == "なる" &&
                current.Surface == "なっ" &&
                (i + 1 >= result.Length ||
                 result[i + 1].Surface is not ("て" or "た")))
            {
                result[i] = current with { Role = TextTokenRole.Fragment };
                continue;
            }

            // Passive, potential and causative endings always become auxiliaries, whatever role
            // MapRole gave them.
            if (current.DictionaryForm is "れる" or "られる" or "せる" or "させる")
            {
                result[i] = current with { Role = TextTokenRole.Auxiliary };
                continue;
            }

            // ない becomes an auxiliary only after a verb or an auxiliary; standalone ない keeps its
            // mapped role, and the first token never matches this or the next rule.
            if (i > 0 && current.DictionaryForm == "ない" &&
                (result[i - 1].Category == TextTokenCategory.Verb ||
                 result[i - 1].Role == TextTokenRole.Auxiliary))
            {
                result[i] = current with { Role = TextTokenRole.Auxiliary };
                continue;
            }

            // う after a verb, as in 行こ followed by う, becomes an auxiliary.
            if (i > 0 && current.DictionaryForm == "う" &&
                result[i - 1].Category == TextTokenCategory.Verb)
            {
                result[i] = current with { Role = TextTokenRole.Auxiliary };
            }
        }

        return result;
    }
}
