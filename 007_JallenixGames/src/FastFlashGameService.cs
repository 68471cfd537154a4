/*
 * Builds and scores rounds of a timed multiple-choice game. A selector picks a target item, and
 * distractors are fetched and filtered into wrong answers. The choices are then shuffled and each
 * wrong one is given an order in which it disappears as time runs. GetVisibleChoices turns elapsed
 * time into how many wrong choices are hidden, and CompleteRoundAsync uses the same visible count
 * for points before recording the result with the learning service. A short list of recently used
 * targets is shared across calls on one instance, passed to the selector with each request, and
 * cleared by ResetSession.
 */
using System.Globalization;
using System.Text;
using Jallenix.Interface.Data.Games;
using Jallenix.Interface.Games;
using Jallenix.Interface.Learning;
using Jallenix.Models.Games;
using Jallenix.Models.Learning;
using Jallenix.Models.Quests;

namespace Jallenix.Games;

public sealed class FastFlashGameService(
    IPracticeItemSelector selector,
    IDistractorService distractors,
    IDistractorContentRepository content,
    ILearningService learning,
    Random random) : IFastFlashGameService
{
    /// <summary>
    /// Total choices including the correct one: lexeme and phrase items show at most 5, all other
    /// item types at most 10.
    /// </summary>
    private const int GraphemeChoiceLimit = 10;
    private const int ExpressionChoiceLimit = 5;
    /// <summary>
    /// Round length, and the seconds left when only the correct choice remains; wrong choices are
    /// removed over the 25 seconds between them.
    /// </summary>
    private const int DurationSeconds = 30;
    private const int CorrectOnlyAtSecondsRemaining = 5;
    /// <summary>
    /// A correct answer within this many seconds doubles the points.
    /// </summary>
    private const double SpeedBonusWindowSeconds = 2;
    /// <summary>
    /// Used both as the selector's pool size and as the cap on how many rejected targets the retry
    /// loop collects.
    /// </summary>
    private const int CandidatePoolSize = 100;
    private const int RecentHistoryLimit = 5;
    /// <summary>
    /// Distractor source names that set elimination tiers; any other source is removed first.
    /// </summary>
    private const string ActiveQuestDistractorSource = "active-quest";
    private const string ConfusionDistractorSource = "confusion";
    private static readonly decimal SpeedBonusMultiplier = 2m;
    private readonly IPracticeItemSelector _selector = selector;
    private readonly IDistractorService _distractors = distractors;
    private readonly IDistractorContentRepository _content = content;
    private readonly ILearningService _learning = learning;
    private readonly Random _random = random;
    /// <summary>
    /// Recent targets, newest first, capped at RecentHistoryLimit; changed by every successful
    /// round build on this instance.
    /// </summary>
    private readonly List<PracticeSelectionHistoryItem> _recentHistory = [];

    /// <summary>
    /// Uses Random.Shared when no generator is given, so choice order and elimination ties vary
    /// between runs.
    /// </summary>
    public FastFlashGameService(
        IPracticeItemSelector selector,
        IDistractorService distractors,
        IDistractorContentRepository content,
        ILearningService learning)
        : this(selector, distractors, content, learning, Random.Shared)
    {
    }

    /// <summary>
    /// Drops the recent-target history so the next selection request carries no earlier rounds.
    /// </summary>
    public void ResetSession()
    {
        _recentHistory.Clear();
    }

    public async Task<FastFlashRound?> CreateRoundAsync(
        Guid learnerProfileId,
        IReadOnlyCollection<string> skillCodes,
        CancellationToken ct)
    {
        // Keeps answers in their usual form rather than swapping to English prompt texts.
        return await CreateRoundAsync(learnerProfileId, skillCodes, false, ct);
    }

    public async Task<FastFlashRound?> CreateRoundAsync(
        Guid learnerProfileId,
        IReadOnlyCollection<string> skillCodes,
        bool englishLexemeAnswersOnly,
        CancellationToken ct)
    {
        if (learnerProfileId == Guid.Empty)
        {
            throw new ArgumentException("Learner profile ID is required.", nameof(learnerProfileId));
        }

        ArgumentNullException.ThrowIfNull(skillCodes);
        // Every requested skill must be reading or listening; an empty set or any other code is
        // rejected.
        if (skillCodes.Count == 0
            || skillCodes.Any(skill => skill is not ("reading" or "listening")))
        {
            throw new ArgumentException("Fast Flash requires Reading, Listening, or both.", nameof(skillCodes));
        }

        // Targets that produced no round, passed back to the selector so the same item is not
        // picked again.
        var unusableTargets = new HashSet<string>(StringComparer.Ordinal);
        // Stops after 100 rejected targets and returns null, so a pool with no buildable rounds
        // cannot loop forever.
        while (unusableTargets.Count < CandidatePoolSize)
        {
            // Asks for a single candidate and passes a new collection built from the history, so
            // later changes to the list do not reach the request.
            var candidates = await _selector.SelectAsync(
                new PracticeSelectionRequest(
                    learnerProfileId,
                    skillCodes,
                    [.. _recentHistory],
                    1,
                    CandidatePoolSize,
                    unusableTargets),
                ct);
            var candidate = candidates.SingleOrDefault();
            if (candidate is null)
            {
                // No candidate left means no round at all.
                return null;
            }

            // Rounds picked by the selector use a mastery multiplier of one.
            var round = await CreateRoundAsync(learnerProfileId, candidate, englishLexemeAnswersOnly, 1m, ct);
            if (round is not null)
            {
                return round;
            }

            // Keyed by item only, so a rejected item is excluded for every skill.
            unusableTargets.Add(candidate.LearningItemStableKey);
        }

        return null;
    }

    public Task<FastFlashRound?> CreateRoundAsync(
        Guid learnerProfileId,
        GameTestTarget target,
        bool englishLexemeAnswersOnly,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(target);
        if (target.SkillCode is not ("reading" or "listening"))
        {
            throw new ArgumentException("Fast Flash requires a Reading or Listening target.", nameof(target));
        }
        // The multiplier must lie between zero and one inclusive.
        ValidateMasteryMultiplier(target.MasteryAwardMultiplier, nameof(target));

        // Wraps the fixed target in a candidate; unlike the selector path there is no retry, so an
        // unbuildable target returns null directly.
        return CreateRoundAsync(
            learnerProfileId,
            new(
                target.QuestStableKey,
                target.LearningItemStableKey,
                target.SkillCode,
                0m,
                null,
                0,
                1,
                1),
            englishLexemeAnswersOnly,
            target.MasteryAwardMultiplier,
            ct);
    }

    private async Task<FastFlashRound?> CreateRoundAsync(
        Guid learnerProfileId,
        PracticeCandidate candidate,
        bool englishLexemeAnswersOnly,
        decimal masteryAwardMultiplier,
        CancellationToken ct)
    {
        // Missing content for the target yields null, which the selector loop treats as an
        // unusable target.
        var target = await _content.GetItemAsync(candidate.LearningItemStableKey, ct);
        if (target is null)
        {
            return null;
        }
        var choiceLimit = target.ItemTypeCode is "lexeme" or "phrase"
            ? ExpressionChoiceLimit
            : GraphemeChoiceLimit;

        // Requests one fewer distractor than the choice limit so the target fills the last slot;
        // nothing is excluded and the quest key is passed along.
        var ranked = await _distractors.GetDistractorsAsync(
            new(
                learnerProfileId,
                target.StableKey,
                candidate.SkillCode,
                choiceLimit - 1,
                Array.Empty<string>(),
                candidate.QuestStableKey),
            ct);
        var items = await _content.GetItemsAsync([.. ranked.Select(x => x.LearningItemStableKey)], ct);
        // Position in the ranked list, used so that colliding wrong answers keep the best-ranked
        // item.
        var rankMap = ranked
            .Select((value, index) => (value.LearningItemStableKey, index))
            .ToDictionary(x => x.LearningItemStableKey, x => x.index, StringComparer.Ordinal);
        // First ranked entry per key; supplies each wrong choice's source and rank for the
        // elimination order.
        var candidateMap = ranked
            .GroupBy(x => x.LearningItemStableKey, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.Ordinal);
        // English mode applies only to lexeme and phrase targets; other types keep normal answers
        // even when it is requested.
        var englishAnswers = englishLexemeAnswersOnly
            && target.ItemTypeCode is "lexeme" or "phrase";
        // In English mode each choice shows the item's prompt text; otherwise it shows AnswerText.
        string ContextualAnswer(GameContentItem item) => englishAnswers
            ? item.PromptText
            : item.AnswerText;
        var targetAnswer = NormalizeVisibleAnswer(ContextualAnswer(target));
        // A wrong answer must share the target's item type, differ from the target after
        // normalization and, in English mode, contain a letter or digit. Items with the same
        // visible text keep only the best-ranked one, so two items both showing 'CAT' collapse to
        // the one ranked earlier.
        var wrongItems = items
            .Where(item => item.ItemTypeCode == target.ItemTypeCode
                && item.StableKey != target.StableKey
                && (!englishAnswers || IsUsefulEnglishAnswer(ContextualAnswer(item)))
                && !string.Equals(
                    NormalizeVisibleAnswer(ContextualAnswer(item)),
                    targetAnswer,
                    StringComparison.Ordinal))
            .OrderBy(item => rankMap.GetValueOrDefault(item.StableKey, int.MaxValue))
            .GroupBy(item => NormalizeVisibleAnswer(ContextualAnswer(item)), StringComparer.Ordinal)
            .Select(group => group.First())
            .Take(choiceLimit - 1)
            .ToArray();
        // A round with only the correct choice is not built, and the caller may then try another
        // target.
        if (wrongItems.Length == 0)
        {
            return null;
        }

        // Shuffles the display order by sorting on random keys, with the target placed among the
        // wrong choices.
        var visibleItems = wrongItems
            .Select(item => (Item: item, OrderKey: _random.Next()))
            .Append((Item: target, OrderKey: _random.Next()))
            .OrderBy(value => value.OrderKey)
            .Select(value => value.Item)
            .ToArray();

        // Numbers the wrong choices 1, 2 and so on in the order they disappear. Tier 0 sources go
        // first, then active-quest, then confusion; confusion items are sorted by rank and all
        // other ties are broken at random. Three wrong choices from another source, confusion rank
        // 2 and confusion rank 1 get orders 1, 3 and 2.
        var wrongOrder = visibleItems
            .Where(item => item.StableKey != target.StableKey)
            .Select(item =>
            {
                var distractor = candidateMap[item.StableKey];
                return (
                    Item: item,
                    Tier: GetEliminationTier(distractor.Source),
                    Rank: distractor.Rank,
                    OrderKey: _random.Next());
            })
            .OrderBy(value => value.Tier)
            .ThenBy(value => value.Tier == 2 ? value.Rank : 0)
            .ThenBy(value => value.OrderKey)
            .Select((value, index) => (value.Item.StableKey, index: index + 1))
            .ToDictionary(x => x.StableKey, x => x.index, StringComparer.Ordinal);
        // The correct choice gets int.MaxValue so GetVisibleChoices never hides it.
        var choices = visibleItems
            .Select(item => new FastFlashChoice(
                item.StableKey,
                ContextualAnswer(item),
                item.StableKey == target.StableKey ? int.MaxValue : wrongOrder[item.StableKey],
                item.StableKey == target.StableKey))
            .ToArray();
        // History changes only once a round is fully built: the newest entry goes first, then the
        // list is trimmed to five.
        _recentHistory.Insert(0, new(target.StableKey, candidate.SkillCode));
        if (_recentHistory.Count > RecentHistoryLimit)
        {
            _recentHistory.RemoveRange(RecentHistoryLimit, _recentHistory.Count - RecentHistoryLimit);
        }

        // For English reading rounds the sides swap: the prompt shows AnswerText while the choices
        // show prompt texts.
        var prompt = englishAnswers && candidate.SkillCode == "reading"
            ? target.AnswerText
            : target.PromptText;

        return new FastFlashRound(
            learnerProfileId,
            target.StableKey,
            candidate.SkillCode,
            prompt,
            target.PronunciationText,
            choices,
            DurationSeconds,
            CorrectOnlyAtSecondsRemaining,
            target.ItemTypeCode,
            candidate.QuestStableKey,
            masteryAwardMultiplier);
    }

    /// <summary>
    /// Canonical text for comparing answers: NFKC folding, format characters such as zero-width
    /// marks removed, every whitespace turned into a space, upper-casing with the invariant
    /// culture, and runs of spaces collapsed with the ends trimmed; ' ab\tc ' becomes 'AB C'.
    /// </summary>
    private static string NormalizeVisibleAnswer(string answer)
    {
        var characters = answer.Normalize(NormalizationForm.FormKC)
            .Where(character => CharUnicodeInfo.GetUnicodeCategory(character) != UnicodeCategory.Format)
            .Select(character => char.IsWhiteSpace(character)
                ? ' '
                : char.ToUpperInvariant(character));
        return string.Join(' ', new string([.. characters]).Split(' ', StringSplitOptions.RemoveEmptyEntries));
    }
    /// <summary>
    /// True when the text has at least one letter or digit, so punctuation-only English texts are
    /// not offered.
    /// </summary>
    private static bool IsUsefulEnglishAnswer(string value)
        => value.Any(char.IsLetterOrDigit);
    /// <summary>
    /// A higher tier stays visible longer.
    /// </summary>
    private static int GetEliminationTier(string source)
        => source switch
        {
            ConfusionDistractorSource => 2,
            ActiveQuestDistractorSource => 1,
            _ => 0
        };

    private static void ValidateMasteryMultiplier(
        decimal multiplier,
        string parameterName)
    {
        if (multiplier is < 0m or > 1m)
        {
            throw new ArgumentOutOfRangeException(
                parameterName,
                "Mastery award multiplier must be between zero and one.");
        }
    }

    /// <summary>
    /// Hides wrong choices evenly over the round minus the correct-only tail. With 30 and 5 seconds
    /// and four wrong choices the interval is 6.25 seconds, so at 13 seconds floor(13 / 6.25) = 2
    /// are hidden, those with orders 1 and 2; from 25 seconds on all are hidden.
    /// </summary>
    public IReadOnlyList<FastFlashChoice> GetVisibleChoices(FastFlashRound round, TimeSpan elapsed)
    {
        ArgumentNullException.ThrowIfNull(round);
        var wrongCount = round.Choices.Count(choice => !choice.IsCorrect);
        if (wrongCount == 0)
        {
            return round.Choices;
        }

        var duration = round.DurationSeconds - round.CorrectOnlyAtSecondsRemaining;
        // Negative elapsed time counts as zero.
        var boundedElapsed = Math.Clamp(elapsed.TotalSeconds, 0, duration);
        var interval = (double)duration / wrongCount;
        // Reaching the end of the window removes every wrong choice directly instead of relying on
        // the division.
        var removed = boundedElapsed >= duration
            ? wrongCount
            : (int)Math.Floor(boundedElapsed / interval);
        return round.Choices
            .Where(choice => choice.IsCorrect || choice.EliminationOrder > removed)
            .ToArray();
    }

    /// <summary>
    /// Scores an answer against the choices visible at the given elapsed time; a key that matches
    /// no choice counts as wrong.
    /// </summary>
    public async Task<FastFlashRoundResult> CompleteRoundAsync(
        FastFlashRound round,
        string? selectedItemStableKey,
        TimeSpan elapsed,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(round);
        var selected = round.Choices.SingleOrDefault(choice => choice.LearningItemStableKey == selectedItemStableKey);
        var correct = selected?.IsCorrect == true;
        var visible = GetVisibleChoices(round, elapsed);
        // Half a point per visible choice, doubled for a correct answer within two seconds: five
        // visible choices at 1.5 seconds give 2.5 × 2 = 5.
        var points = visible.Count * 0.5m;
        if (correct && elapsed.TotalSeconds <= SpeedBonusWindowSeconds)
        {
            points *= SpeedBonusMultiplier;
        }
        // Only correct answers are scaled, rounding down, so 5 points with a 0.5 multiplier award
        // 2. Wrong answers, and a multiplier of exactly one, keep the unscaled points.
        var awardedMasteryPoints = correct
            && round.MasteryAwardMultiplier != 1m
                ? decimal.Floor(points * round.MasteryAwardMultiplier)
                : points;

        // Records the chosen wrong item, if any, and every wrong choice of the round, including
        // ones already hidden.
        await _learning.RecordResultAsync(new(
            round.LearnerProfileId,
            new(round.TargetItemStableKey),
            round.SkillCode,
            correct,
            selected is { IsCorrect: false } ? new(selected.LearningItemStableKey) : null,
            [.. round.Choices.Where(choice => !choice.IsCorrect).Select(choice => new LearningItemReference(choice.LearningItemStableKey))],
            awardedMasteryPoints),
            ct);
        // The score is 100 per visible choice for a correct answer and zero otherwise.
        return new(
            correct,
            correct ? visible.Count * 100 : 0,
            round.TargetItemStableKey,
            selected?.LearningItemStableKey);
    }
}
