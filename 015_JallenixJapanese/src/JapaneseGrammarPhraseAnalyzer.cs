/*
 * Finds Japanese grammar phrases in a token list and builds English glosses for them.
 * FindCandidates makes two passes over the tokens: the first finds noun-の-noun phrases and the
 * second finds verb progressive forms. Each candidate carries its joined surface text, its
 * reading, a pattern code, and the dictionary forms of its parts. ComposeMeaning then uses that
 * pattern code, together with meanings the caller has looked up for those parts, to build the
 * English phrase.
 */
using Jallenix.Interface.Content;
using Jallenix.Models.Content;

namespace Jallenix.Japanese;

public sealed class JapaneseGrammarPhraseAnalyzer : IGrammarPhraseAnalyzer
{
	public string LanguageCode => "ja";

	public IReadOnlyList<GrammarPhraseCandidate> FindCandidates(
		IReadOnlyList<TextToken> tokens)
	{
		var candidates = new List<GrammarPhraseCandidate>();

		// The index starts at 1 and stops one before the end, so both neighbours of the particle
		// always exist; lists shorter than three tokens produce no noun phrases.
		for (var index = 1; index < tokens.Count - 1; index++)
		{
			var conjunction = tokens[index];

			// Because && binds tighter than ||, the token before the particle may be a noun or a
			// prefix, while the token after it must be a noun.
			if (conjunction.Role != TextTokenRole.Particle ||
				conjunction.DictionaryForm != "の" ||
				tokens[index - 1].Category != TextTokenCategory.Noun &&
				tokens[index - 1].Category != TextTokenCategory.Prefix ||
				tokens[index + 1].Category != TextTokenCategory.Noun)
			{
				continue;
			}

			// The first part grows backwards over a run of nouns only; a prefix before の stays a
			// one-token first part. For tokens [N, N, の, N, N] at index 2, firstStart goes from 1
			// to 0.
			var firstStart = index - 1;
			while (firstStart > 0 &&
				tokens[firstStart - 1].Category == TextTokenCategory.Noun &&
				tokens[firstStart].Category == TextTokenCategory.Noun)
			{
				firstStart -= 1;
			}

			// The second part takes every noun that directly follows, so in the same example
			// secondEnd goes from 3 to 4.
			var secondEnd = index + 1;
			while (secondEnd + 1 < tokens.Count &&
				tokens[secondEnd + 1].Category == TextTokenCategory.Noun)
			{
				secondEnd += 1;
			}

			// Take(index - firstStart) stops just before the particle, and Take(secondEnd - index)
			// covers index+1 through secondEnd inclusive.
			var firstTokens = tokens.Skip(firstStart).Take(index - firstStart).ToArray();
			var secondTokens = tokens.Skip(index + 1).Take(secondEnd - index).ToArray();
			candidates.Add(new(
				JoinSurface(firstTokens) + conjunction.Surface + JoinSurface(secondTokens),
				JoinReading(firstTokens) + Read(conjunction) + JoinReading(secondTokens),
				"ja:noun-no-noun",
				[JoinDictionaryForm(firstTokens), JoinDictionaryForm(secondTokens)]));
		}

		// Starting at 1 guarantees that tokens[index - 1] exists for the contracted form.
		for (var index = 1; index < tokens.Count; index++)
		{
			var helper = tokens[index];

			if (helper.Role != TextTokenRole.Auxiliary)
			{
				continue;
			}

			// Matches a lexical verb followed directly by the contracted auxiliary てる, then skips
			// the longer check.
			if (helper.DictionaryForm == "てる" &&
				helper.Surface == "てる" &&
				tokens[index - 1].Category == TextTokenCategory.Verb &&
				tokens[index - 1].Role == TextTokenRole.Lexical)
			{
				var mainVerb = tokens[index - 1];
				candidates.Add(new(
					mainVerb.Surface + helper.Surface,
					Read(mainVerb) + Read(helper),
					"ja:verb-te-progressive",
					[mainVerb.DictionaryForm]));
				continue;
			}

			// Matches a lexical verb, then て or で, then いる; index >= 2 keeps tokens[index - 2] in
			// range.
			if (helper.DictionaryForm == "いる" &&
				helper.Surface == "いる" &&
				index >= 2 &&
				tokens[index - 1].Surface is "て" or "で" &&
				tokens[index - 2].Category == TextTokenCategory.Verb &&
				tokens[index - 2].Role == TextTokenRole.Lexical)
			{
				var mainVerb = tokens[index - 2];
				var connector = tokens[index - 1];
				candidates.Add(new(
					mainVerb.Surface + connector.Surface + helper.Surface,
					Read(mainVerb) + Read(connector) + Read(helper),
					"ja:verb-te-progressive",
					[mainVerb.DictionaryForm]));
			}
		}

		return candidates;
	}

	public string? ComposeMeaning(
		GrammarPhraseCandidate candidate,
		IReadOnlyList<string> componentMeanings,
		string explanationLanguageCode)
	{
		// Only English glosses are composed, compared case-insensitively; any other language gets
		// null.
		if (!string.Equals(explanationLanguageCode, "en", StringComparison.OrdinalIgnoreCase))
		{
			return null;
		}

		if (candidate.PatternCode == "ja:verb-te-progressive" && componentMeanings.Count == 1)
		{
			return ComposeEnglishProgressive(componentMeanings[0]);
		}

		if (candidate.PatternCode != "ja:noun-no-noun" || componentMeanings.Count != 2)
		{
			return null;
		}

		// Only the first sense of each meaning is used, so "dog; hound" becomes "dog".
		var possessor = NormalizeMeaning(componentMeanings[0]);
		var possessed = NormalizeMeaning(componentMeanings[1]);

		if (possessor.Length == 0 || possessed.Length == 0)
		{
			return null;
		}

		// Pronouns map to their possessive forms; other words gain an apostrophe. For example,
		// "teacher" and "book" give "teacher's book", and "cats" gives "cats'".
		var possessive = possessor.ToLowerInvariant() switch
		{
			"i" or "me" => "my",
			"you" => "your",
			"he" or "him" => "his",
			"she" or "her" => "her",
			"we" or "us" => "our",
			"they" or "them" => "their",
			_ when possessor.EndsWith('s') => possessor + "'",
			_ => possessor + "'s"
		};

		return possessive + " " + possessed;
	}

	/// <summary>
	/// Falls back to the surface text when the reading is null, empty or whitespace.
	/// </summary>
	private static string Read(TextToken token)
		=> string.IsNullOrWhiteSpace(token.Reading) ? token.Surface : token.Reading;

	private static string JoinSurface(IEnumerable<TextToken> tokens)
		=> string.Concat(tokens.Select(static value => value.Surface));

	private static string JoinReading(IEnumerable<TextToken> tokens)
		=> string.Concat(tokens.Select(Read));

	private static string JoinDictionaryForm(IEnumerable<TextToken> tokens)
		=> string.Concat(tokens.Select(static value => value.DictionaryForm));

	/// <summary>
	/// Splits at the first ';', ',' or '/' into at most two pieces and keeps the trimmed first
	/// piece.
	/// </summary>
	private static string NormalizeMeaning(string value)
		=> value.Split([';', ',', '/'], 2)[0].Trim();

	private static string? ComposeEnglishProgressive(string meaning)
	{
		var normalized = NormalizeMeaning(meaning);

		// Drops an English infinitive marker, so "to eat" becomes "eat".
		if (normalized.StartsWith("to ", StringComparison.OrdinalIgnoreCase))
		{
			normalized = normalized[3..].Trim();
		}

		// Compound verbs need valency-aware pattern frames before their English
		// progressive forms can be composed reliably.
		if (normalized.Length == 0 || normalized.Contains(' '))
		{
			return null;
		}

		// The irregular verbs are checked first. A final "ie" becomes "ying", as in "tie" to
		// "tying", and a single final 'e' is dropped, as in "make" to "making". Verbs ending in
		// "ee" keep their ending, as in "free" to "freeing". Any other verb just gains "ing", so
		// "eat" gives "is eating".
		var participle = normalized.ToLowerInvariant() switch
		{
			"be" => "being",
			"see" => "seeing",
			"lie" => "lying",
			"die" => "dying",
			_ when normalized.EndsWith("ie", StringComparison.OrdinalIgnoreCase) =>
				normalized[..^2] + "ying",
			_ when normalized.EndsWith('e') &&
				!normalized.EndsWith("ee", StringComparison.OrdinalIgnoreCase) =>
				normalized[..^1] + "ing",
			_ => normalized + "ing"
		};

		return "is " + participle;
	}
}
