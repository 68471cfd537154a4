/*
 * Turns a subtitle file into a stored user quest, with an optional English subtitle used to pick
 * meanings in context. The subtitle is parsed into cues and tokenized by the tokenizer for its
 * language code. Content tokens are counted per dictionary form and resolved to lexeme stable
 * keys. Grammar phrase candidates become phrase items. Each resolved key may get an English gloss
 * chosen from the timing-aligned English cues. Items and phrases are then ranked together,
 * numbered, content-hashed and saved through the quest repository.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Jallenix.Common.Configuration;
using Jallenix.Interface.Content;
using Jallenix.Interface.Data.Dictionary;
using Jallenix.Interface.Data.Games;
using Jallenix.Interface.Data.Quests;
using Jallenix.Models.Content;
using Jallenix.Models.Games;
using Jallenix.Models.Quests;

namespace Jallenix.Quests;

public sealed class SubtitleQuestImportService(
    ISubtitleTextParser parser,
    IEnumerable<ITextTokenizer> tokenizers,
    IEnumerable<IGrammarPhraseAnalyzer> phraseAnalyzers,
    ILexemeRepository lexemes,
    IDistractorContentRepository content,
    IUserQuestRepository quests,
    LearnerConfig learnerConfig) : ISubtitleQuestImportService
{
    public async Task<ImportedQuestResult> ImportAsync(SubtitleDownloadResult subtitle, string displayName, string? sourceIdentity = null, CancellationToken cancellationToken = default)
    {
        return await ImportCoreAsync(subtitle, null, displayName, sourceIdentity, cancellationToken);
    }

    public async Task<ImportedQuestResult> ImportBilingualAsync(SubtitleDownloadResult subtitle, SubtitleDownloadResult englishSubtitle, string displayName, string? sourceIdentity = null, CancellationToken cancellationToken = default)
    {
        return await ImportCoreAsync(subtitle, englishSubtitle, displayName, sourceIdentity, cancellationToken);
    }

    /// <summary>
    /// The steps run in a fixed order: parse the cues, check the episodes, align, tokenize, resolve
    /// lexemes, build phrases, choose meanings, rank and persist. Only the constructor dependencies
    /// are shared state.
    /// </summary>
    private async Task<ImportedQuestResult> ImportCoreAsync(SubtitleDownloadResult subtitle, SubtitleDownloadResult? englishSubtitle, string displayName, string? sourceIdentity, CancellationToken cancellationToken)
    {
        IReadOnlyList<SubtitleCue> cues = await parser.ParseCuesAsync(subtitle.FilePath, cancellationToken);
        IReadOnlyList<SubtitleCue>? englishCues = englishSubtitle is null ? null : await parser.ParseCuesAsync(englishSubtitle.FilePath, cancellationToken);
        // The episode check runs only when both files carry a recognizable episode tag. A file
        // name without one passes.
        if (englishCues is not null && englishSubtitle is not null
            && !EpisodeIdentifiersMatch(Path.GetFileName(subtitle.FileName), Path.GetFileName(englishSubtitle.FileName)))
        {
            throw new InvalidDataException("The Japanese and English subtitle files are named for different episodes.");
        }

        ITextTokenizer tokenizer = tokenizers.FirstOrDefault(value => string.Equals(value.LanguageCode, subtitle.LanguageCode, StringComparison.OrdinalIgnoreCase))
            ?? throw new NotSupportedException($"Tokenizer for '{subtitle.LanguageCode}' is not registered.");
        string[] cueTexts = cues.Select(cue => cue.Text).ToArray();
        // Without English cues this is an array of nulls, one per cue. Later blank checks treat
        // every cue as having no English context.
        string[] alignedEnglish = englishCues is null ? new string[cues.Count] : AlignEnglishCues(cues, englishCues);
        IReadOnlyList<TextToken>[] cueTokens = cueTexts.Select(tokenizer.Tokenize).ToArray();
        // Tokens without a dictionary form are dropped here. The remaining non-standalone tokens,
        // such as grammar words, are still used for lexeme resolution and counted in the result.
        TextToken[] tokens = cueTokens.SelectMany(value => value).Where(token => !string.IsNullOrWhiteSpace(token.DictionaryForm)).ToArray();
        TextToken[] standaloneTokens = tokens.Where(IsStandaloneLearningItem).ToArray();

        // Counts use ordinal keys, so forms that differ only in width or case stay separate
        // entries.
        Dictionary<string, int> counts = standaloneTokens.GroupBy(token => token.DictionaryForm!, StringComparer.Ordinal).ToDictionary(group => group.Key, group => group.Count(), StringComparer.Ordinal);
        Dictionary<string, string[]> surfaces = standaloneTokens.GroupBy(token => token.DictionaryForm!, StringComparer.Ordinal).ToDictionary(group => group.Key, group => group.Select(token => token.Surface).Distinct(StringComparer.Ordinal).ToArray(), StringComparer.Ordinal);
        IGrammarPhraseAnalyzer? analyzer = phraseAnalyzers.FirstOrDefault(value => string.Equals(value.LanguageCode, subtitle.LanguageCode, StringComparison.OrdinalIgnoreCase));
        GrammarPhraseCandidate[] phraseCandidates = analyzer is null
            ? []
            : cueTokens.SelectMany(analyzer.FindCandidates).ToArray();
        // Each token asks for both its dictionary form and its surface. Grouping by representation
        // keeps the first request, so the category of the earliest token wins for a shared string.
        LexemeResolutionRequest[] requests = tokens.SelectMany(token => new[]
        {
            new LexemeResolutionRequest(token.DictionaryForm!, token.Category),
            new LexemeResolutionRequest(token.Surface, token.Category)
        })
        .Concat(phraseCandidates.SelectMany(value => value.ComponentDictionaryForms).Select(form => new LexemeResolutionRequest(form, TextTokenCategory.Unknown)))
        .GroupBy(request => request.Representation, StringComparer.Ordinal)
        .Select(group => group.First())
        .ToArray();
        IReadOnlyDictionary<string, string> resolved = await lexemes.ResolveStableKeysAsync(requests, cancellationToken);
        // The stable key comes from the dictionary form if it resolves. Otherwise it comes from
        // the first distinct surface, in order of appearance, that does. Forms with no key stay
        // here so the result can report them as unmatched.
        var matched = counts.Select(pair => new
        {
            pair.Key,
            pair.Value,
            Tokens = standaloneTokens.Where(token => token.DictionaryForm == pair.Key).ToArray(),
            StableKey = resolved.GetValueOrDefault(pair.Key) ?? surfaces[pair.Key].Select(surface => resolved.GetValueOrDefault(surface)).FirstOrDefault(value => value is not null)
        }).ToArray();
        var observations = matched.Select(value =>
        {
            // The most frequent surface is shown to the learner, with ties broken ordinally.
            // Surfaces seen 3, 3 and 1 times pick the first of the two 3s by ordinal order.
            IGrouping<string, TextToken> observed = value.Tokens.GroupBy(token => token.Surface, StringComparer.Ordinal)
                .OrderByDescending(group => group.Count())
                .ThenBy(group => group.Key, StringComparer.Ordinal)
                .First();
            // Numbers show their dictionary form and carry no reading.
            bool keepsDictionaryForm = value.Tokens.Any(token => token.Category is TextTokenCategory.Number);
            // The reading is taken from the first token of the chosen surface that has a non-blank
            // reading.
            string? pronunciation = keepsDictionaryForm ? null : observed.Select(token => token.Reading).FirstOrDefault(reading => !string.IsNullOrWhiteSpace(reading));
            // Priority 1 marks a form whose tokens are all interjections. Those sort after every
            // other item.
            return new
            {
                value.Key,
                value.Value,
                value.StableKey,
                ObservedText = keepsDictionaryForm ? value.Key : observed.Key,
                ObservedPronunciation = pronunciation,
                Priority = value.Tokens.All(token => token.Role == TextTokenRole.Interjection) ? 1 : 0
            };
        }).ToArray();
        // Several dictionary forms can resolve to one stable key. They are merged with summed
        // counts, the most frequent form supplies the displayed text, and the lowest priority
        // wins.
        var selected = observations.Where(value => value.StableKey is not null)
            .GroupBy(value => value.StableKey!, StringComparer.Ordinal)
            .Select(group =>
            {
                var first = group.OrderByDescending(value => value.Value).ThenBy(value => value.Key, StringComparer.Ordinal).First();
                return new
                {
                    StableKey = group.Key,
                    Count = group.Sum(value => value.Value),
                    first.ObservedText,
                    first.ObservedPronunciation,
                    Priority = group.Min(value => value.Priority)
                };
            })
            .OrderBy(value => value.Priority)
            .ThenByDescending(value => value.Count)
            .ThenBy(value => value.StableKey, StringComparer.Ordinal)
            .ToArray();
        (PhraseLearningItem Phrase, int Count)[] phrases = await CreatePhrasesAsync(tokenizer.LanguageCode, phraseCandidates, analyzer!, resolved, cancellationToken);
        // When analyzer is null, phraseCandidates is empty, so the phrase builder never calls it.
        Dictionary<string, string> contextualMeanings = await SelectContextualMeaningsAsync(cueTokens, alignedEnglish, resolved, selected.Select(value => value.StableKey).ToArray(), cancellationToken);
        (string StableKey, int Count, bool IsPhrase, string? ObservedText, string? ObservedPronunciation, int Priority, string? ContextualMeaning)[] selectedStandalone = selected.Select(value => (
            value.StableKey,
            value.Count,
            false,
            (string?)value.ObservedText,
            value.ObservedPronunciation,
            value.Priority,
            contextualMeanings.GetValueOrDefault(value.StableKey))).ToArray();
        // Words and phrases share one ranking: priority, then count descending, then words before
        // phrases at equal count, then key. The 1-based position becomes each item's order.
        QuestItem[] items = selectedStandalone
            .Concat(phrases.Select(value => (StableKey: value.Phrase.StableKey, Count: value.Count, IsPhrase: true, ObservedText: (string?)null, ObservedPronunciation: (string?)null, Priority: 0, ContextualMeaning: (string?)null)))
            .OrderBy(value => value.Priority)
            .ThenByDescending(value => value.Count)
            .ThenBy(value => value.IsPhrase)
            .ThenBy(value => value.StableKey, StringComparer.Ordinal)
            .Select((value, index) => new QuestItem(value.StableKey, index + 1, value.ObservedText, value.ObservedPronunciation, value.ContextualMeaning))
            .ToArray();
        PhraseLearningItem[] phraseItems = phrases.Select(value => value.Phrase).ToArray();
        // The source identity is preferred, then the source URL, then the file name. This keeps
        // the quest key the same for repeated imports of one source.
        string sourceKey = sourceIdentity ?? subtitle.SourceUrl ?? subtitle.FileName;
        string stableKey = CreateStableKey(tokenizer.LanguageCode, displayName, sourceKey);
        // The English file contributes its own SHA-256 hex digest, so the final hash changes if
        // either file's text changes.
        string englishPayload = englishSubtitle is null ? "" : $"english:{Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(await File.ReadAllTextAsync(englishSubtitle.FilePath, cancellationToken)))).ToLowerInvariant()}";
        string hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"{await File.ReadAllTextAsync(subtitle.FilePath, cancellationToken)}\n{englishPayload}"))).ToLowerInvariant();
        // The import date is the current UTC date.
        await quests.CreateImportedQuestAsync(new ImportedQuestInput(stableKey, hash, tokenizer.LanguageCode, learnerConfig.ExplanationLanguageCode, displayName, items, phraseItems, DateOnly.FromDateTime(DateTime.UtcNow)), cancellationToken);
        // The result counts are cues, kept tokens, distinct standalone forms, selected keys and
        // unresolved forms. It also counts tokens that are not standalone learning items, and
        // phrases.
        ImportedQuestResult result = new(stableKey, cues.Count, tokens.Length, counts.Count, selected.Length, matched.Count(value => value.StableKey is null), tokens.Length - standaloneTokens.Length, phrases.Length);
        return englishSubtitle is null
            ? result
            : result with { Message = "Bilingual quest imported. Audio generation is not available; improve discovery will use the English subtitle transcript." };
    }

    /// <summary>
    /// Returns one joined English string per target cue, found by overlapping time windows. It
    /// throws when the files look mismatched.
    /// </summary>
    private static string[] AlignEnglishCues(IReadOnlyList<SubtitleCue> target, IReadOnlyList<SubtitleCue> english)
    {
        if (target.Count == 0 || english.Count == 0)
        {
            throw new InvalidDataException("Both subtitle files must contain timed subtitle cues.");
        }

        TimeSpan targetSpan = target.Max(cue => cue.End);
        TimeSpan englishSpan = english.Max(cue => cue.End);
        double coverage = english.Count / (double)target.Count;
        // The last cue ends must lie within 120 seconds of each other. The English cue count must
        // be 0.35 to 2.8 times the target count. For example, 400 target cues allow 140 to 1120
        // English cues.
        if (Math.Abs((targetSpan - englishSpan).TotalSeconds) > 120
            || coverage < 0.35
            || coverage > 2.8)
        {
            throw new InvalidDataException("The Japanese and English subtitles do not appear to be for the same episode.");
        }

        // The whole English track is shifted so its first cue lines up with the first target cue.
        // This assumes both files open on the same line.
        TimeSpan offset = english[0].Start - target[0].Start;
        string[] result = new string[target.Count];
        int matchedCueCount = 0;
        for (int index = 0; index < target.Count; index++)
        {
            // Each target cue is widened by 500 ms on both sides before the overlap test. Adjacent
            // English cues touching that window are also collected.
            TimeSpan start = target[index].Start + offset - TimeSpan.FromMilliseconds(500);
            TimeSpan end = target[index].End + offset + TimeSpan.FromMilliseconds(500);
            string[] overlapping = english.Where(cue => cue.End >= start && cue.Start <= end)
                .Select(cue => cue.Text).Distinct(StringComparer.Ordinal).ToArray();
            // A cue with no overlap gets an empty string.
            result[index] = string.Join(' ', overlapping);
            if (overlapping.Length > 0)
            {
                matchedCueCount++;
            }
        }

        // At least 35% of target cues must find English text. For 400 cues, that is 140.
        if (matchedCueCount < target.Count * 0.35)
        {
            throw new InvalidDataException("The subtitle timings could not be aligned confidently; the files may be different releases or episodes.");
        }

        return result;
    }

    /// <summary>
    /// Normalizes tags like "s1.e5" or "S01 - E05" to "S01E05". Episode numbers over 99 keep all
    /// their digits, for example "S01E105". Names without such a tag give null.
    /// </summary>
    internal static string? EpisodeIdentifier(string value)
    {
        Match match = Regex.Match(value, @"(?i)S(?<season>\d{1,2})[ ._-]*E(?<episode>\d{1,3})");
        return match.Success ? $"S{int.Parse(match.Groups["season"].Value, CultureInfo.InvariantCulture):00}E{int.Parse(match.Groups["episode"].Value, CultureInfo.InvariantCulture):00}" : null;
    }

    private static bool EpisodeIdentifiersMatch(string first, string second)
    {
        string? left = EpisodeIdentifier(first);
        string? right = EpisodeIdentifier(second);
        // A missing tag on either side counts as a match, so only two conflicting tags reject the
        // pair.
        return left is null || right is null || string.Equals(left, right, StringComparison.Ordinal);
    }

    /// <summary>
    /// For each stable key, collects the English text of every cue where it appears. Each context
    /// votes for the best-scoring gloss. A gloss is returned only when it wins enough votes with
    /// enough total score.
    /// </summary>
    private async Task<Dictionary<string, string>> SelectContextualMeaningsAsync(IReadOnlyList<IReadOnlyList<TextToken>> cueTokens, IReadOnlyList<string> alignedEnglish, IReadOnlyDictionary<string, string> resolved, IReadOnlyCollection<string> stableKeys, CancellationToken cancellationToken)
    {
        Dictionary<string, List<string>> contexts = new(StringComparer.Ordinal);
        for (int index = 0; index < cueTokens.Count; index++)
        {
            foreach (TextToken token in cueTokens[index].Where(token => IsStandaloneLearningItem(token) && !string.IsNullOrWhiteSpace(token.DictionaryForm)))
            {
                // Resolution here matches the fallback used for counting: the dictionary form
                // first, then the surface. Each occurrence adds one context, so a word used twice
                // in one cue adds that cue twice.
                string? key = resolved.GetValueOrDefault(token.DictionaryForm!) ?? resolved.GetValueOrDefault(token.Surface);
                if (key is not null && !string.IsNullOrWhiteSpace(alignedEnglish[index]))
                {
                    if (!contexts.TryGetValue(key, out List<string>? values))
                    {
                        contexts[key] = values = [];
                    }

                    values.Add(alignedEnglish[index]);
                }
            }
        }

        IReadOnlyDictionary<string, IReadOnlyList<string>> glossesByKey = await lexemes.GetGlossesAsync(stableKeys, cancellationToken);
        Dictionary<string, string> result = new(StringComparer.Ordinal);
        foreach ((string key, List<string> values) in contexts)
        {
            // Keys for which the repository returned no glosses get no contextual meaning.
            if (!glossesByKey.TryGetValue(key, out IReadOnlyList<string>? glosses))
            {
                continue;
            }

            Dictionary<string, (int Count, int Score, int Index)> votes = new(StringComparer.Ordinal);
            foreach (string context in values)
            {
                (string Gloss, int Index, int Score)[] scored = glosses
                    .Select((gloss, index) => (Gloss: gloss, Index: index, Score: ScoreGloss(gloss, context)))
                    .Where(value => value.Score >= 5)
                    .OrderByDescending(value => value.Score)
                    .ThenBy(value => value.Index)
                    .ToArray();
                if (scored.Length == 0)
                {
                    continue;
                }

                (string Gloss, int Index, int Score)[] tiedBest = scored.TakeWhile(value => value.Score == scored[0].Score).ToArray();
                // Tied best glosses make the context abstain, with one exception. If every tied
                // gloss starts with "not" and the context has a negation, the first in dictionary
                // order is taken.
                if (tiedBest.Length > 1 && !CanUseDictionaryOrderForNegationTie(tiedBest.Select(value => value.Gloss), context))
                {
                    continue;
                }

                (string Gloss, int Index, int Score) selected = scored[0];
                (int Count, int TotalScore, _) = votes.GetValueOrDefault(selected.Gloss, (0, 0, selected.Index));
                votes[selected.Gloss] = (Count + 1, TotalScore + selected.Score, selected.Index);
            }

            (string Gloss, int Count, int Score, int Index)? best = votes
                .Select(pair => (Gloss: pair.Key, Count: pair.Value.Count, Score: pair.Value.Item2, Index: pair.Value.Item3))
                .OrderByDescending(value => value.Count)
                .ThenByDescending(value => value.Score)
                .ThenBy(value => value.Index)
                .FirstOrDefault();

            if (best is not null)
            {
                // A single context needs one vote scoring at least 8. With five contexts, the
                // winner needs ceil(3.0) = 3 votes and a total score of at least 15. requiredCount
                // is always at least 1, so a key without votes gets no meaning.
                int requiredCount = values.Count == 1 ? 1 : (int)Math.Ceiling(values.Count * 0.6);
                int requiredScore = values.Count == 1 ? 8 : requiredCount * 5;
                if (best.Value.Count >= requiredCount && best.Value.Score >= requiredScore)
                {
                    result[key] = best.Value.Gloss;
                }
            }
        }
        return result;
    }

    /// <summary>
    /// These words are ignored when matching gloss words against context, along with any word of
    /// two letters or fewer.
    /// </summary>
    private static readonly HashSet<string> ContextStopWords = new(StringComparer.Ordinal)
    {
        "the", "and", "for", "with", "from", "that", "this", "to", "be", "being", "been", "do", "does", "doing",
        "did", "have", "has", "having", "had", "not", "there", "here", "just", "about", "one", "something",
        "someone", "thing", "person"
    };

    /// <summary>
    /// The score is the summed length of distinct gloss words longer than two letters that appear
    /// whole in the context. A gloss starting with "not" adds 8 when the context is negated. For
    /// example, "not good" against "That's not good" scores 4 plus 8, giving 12.
    /// </summary>
    private static int ScoreGloss(string gloss, string context)
    {
        string normalized = NormalizeEnglish(gloss);
        string normalizedContext = NormalizeEnglish(context);
        string[] words = NormalizeEnglish(gloss).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        int score = words.Where(word => word.Length > 2 && !ContextStopWords.Contains(word))
            .Distinct(StringComparer.Ordinal)
            .Sum(word => normalizedContext.Contains(" " + word + " ", StringComparison.Ordinal) ? word.Length : 0);
        if (normalized.StartsWith(" not ", StringComparison.Ordinal) && ContainsExplicitNegation(context))
        {
            score += 8;
        }
        return score;
    }

    private static bool ContainsExplicitNegation(string value)
    {
        // The lookarounds match whole words only. Contractions are recognized only with an ASCII
        // apostrophe.
        return Regex.IsMatch(value, @"(?i)(?<![\p{L}\p{N}])(?:no|not|never|without|cannot|isn't|aren't|wasn't|weren't|don't|doesn't|didn't|can't|won't|wouldn't|couldn't|shouldn't|hasn't|haven't|hadn't)(?![\p{L}\p{N}])");
    }

    private static bool CanUseDictionaryOrderForNegationTie(IEnumerable<string> glosses, string context)
    {
        return ContainsExplicitNegation(context) && glosses.All(gloss => NormalizeEnglish(gloss).StartsWith(" not ", StringComparison.Ordinal));
    }

    private static string NormalizeEnglish(string value)
    {
        // Lowercases the text, turns every non-alphanumeric character into a space, and wraps each
        // word in single spaces. "Don't go!" becomes " don t go ", which lets callers test for "
        // word " as a whole word.
        return " " + string.Concat(value.ToLowerInvariant().Select(character => char.IsLetterOrDigit(character) ? character : ' '))
            .Split(' ', StringSplitOptions.RemoveEmptyEntries).Aggregate(string.Empty, (current, word) => current + word + " ");
    }

    private static bool IsStandaloneLearningItem(TextToken token)
    {
        // Only lexical words and interjections become standalone quest items.
        return token.Role is TextTokenRole.Lexical or TextTokenRole.Interjection;
    }

    /// <summary>
    /// Candidates with the same surface and pattern are merged and counted. A phrase is kept only
    /// if every component form resolves to a key and has a content item, and the analyzer returns a
    /// non-blank meaning.
    /// </summary>
    private async Task<(PhraseLearningItem Phrase, int Count)[]> CreatePhrasesAsync(string languageCode, IReadOnlyList<GrammarPhraseCandidate> phraseCandidates, IGrammarPhraseAnalyzer analyzer, IReadOnlyDictionary<string, string> resolved, CancellationToken ct)
    {
        (GrammarPhraseCandidate Value, int Count)[] repeated = phraseCandidates
            .GroupBy(value => (value.Surface, value.PatternCode))
            .Select(group => (group.First(), group.Count())).ToArray();
        List<(PhraseLearningItem Phrase, int Count)> result = [];
        foreach ((GrammarPhraseCandidate value, int count) in repeated)
        {
            string?[] componentKeys = value.ComponentDictionaryForms.Select(form => resolved.GetValueOrDefault(form)).ToArray();
            if (componentKeys.Any(key => key is null))
            {
                continue;
            }

            // This makes one content lookup per distinct phrase candidate.
            IReadOnlyList<GameContentItem> components = await content.GetItemsAsync(componentKeys!, ct);
            Dictionary<string, GameContentItem> byKey = components.ToDictionary(item => item.StableKey, StringComparer.Ordinal);
            if (componentKeys.Any(key => !byKey.ContainsKey(key!)))
            {
                continue;
            }

            string[] prompts = componentKeys.Select(key => byKey[key!].PromptText).ToArray();
            string meaning = analyzer.ComposeMeaning(value, prompts, learnerConfig.ExplanationLanguageCode);
            if (string.IsNullOrWhiteSpace(meaning))
            {
                continue;
            }

            string stableKey = CreatePhraseStableKey(languageCode, value.PatternCode, value.Surface);
            // When the candidate has no pronunciation, its surface is used instead.
            result.Add((new PhraseLearningItem(stableKey, languageCode, learnerConfig.ExplanationLanguageCode, value.PatternCode, meaning, value.Surface, value.Pronunciation ?? value.Surface, "japanese", componentKeys!), count));
        }
        return [.. result];
    }

    private static string CreateStableKey(string languageCode, string title, string fileName)
    {
        // The quest key uses the first 16 hex characters of a SHA-256 over title and source. A
        // changed display name produces a different quest key.
        string hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"{title}\n{fileName}"))).Substring(0, 16).ToLowerInvariant();
        return $"user:{languageCode}:subtitle:{hash}";
    }

    private static string CreatePhraseStableKey(string languageCode, string patternCode, string surface)
    {
        // Phrase keys use 20 hex characters over pattern and surface. The same phrase from
        // different imports therefore shares one key.
        string hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"{patternCode}\n{surface}"))).Substring(0, 20).ToLowerInvariant();
        return $"user:{languageCode}:phrase:{hash}";
    }
}
