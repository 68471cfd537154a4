/*
 * Builds Jallenix Match rounds of prompt/answer items for one skill, scores match attempts, and
 * reports learning evidence when a round is completed. A round comes from one of two paths. In the
 * first, the practice selector supplies candidates and the pool keeps growing until five
 * compatible items are found. In the second, the caller assigns targets and every one of them must
 * resolve to an item. Both paths share CreateRoundCoreAsync, which loads content, settles on one
 * item type, drops repeated answers, prompts and pronunciations, and shuffles two tile orders.
 * CompleteRoundAsync replays recorded attempts through RecordAttemptAsync and passes each result
 * to the learning service. The class keeps no state of its own besides the injected services.
 */
using Jallenix.Interface.Data.Games;
using Jallenix.Interface.Games;
using Jallenix.Interface.Learning;
using Jallenix.Models.Games;
using Jallenix.Models.Learning;

namespace Jallenix.Games;

public sealed class JallenixMatchGameService : IJallenixMatchGameService
{
    private readonly IPracticeItemSelector _selector;
    private readonly IDistractorContentRepository _content;
    private readonly ILearningService _learning;
    private readonly IPronunciationNormalizer _pronunciations;
    /// <summary>
    /// Item count for selector-built rounds; assigned-target rounds use the target count instead.
    /// </summary>
    private const int ItemCount = 5;
    /// <summary>
    /// Sent as both numeric limits of every selection request.
    /// </summary>
    private const int CandidatePoolSize = 100;
    /// <summary>
    /// Returned with the round as its duration in seconds; listening rounds get twice the reading
    /// time.
    /// </summary>
    private const int ReadingDurationSeconds = 30;
    private const int ListeningDurationSeconds = 60;
    public JallenixMatchGameService(IPracticeItemSelector selector, IDistractorContentRepository content, ILearningService learning, IPronunciationNormalizer pronunciations)
    {
        _selector = selector; _content = content; _learning = learning; _pronunciations = pronunciations;
    }

    public async Task<JallenixMatchRound?> CreateRoundAsync(Guid learnerProfileId, string skillCode, bool englishAnswersOnly, CancellationToken ct)
        => (await SelectRoundAsync(learnerProfileId, new[] { skillCode }, englishAnswersOnly, ct)).Round;

    public async Task<JallenixMatchRound?> CreateRoundAsync(Guid learnerProfileId, IReadOnlyCollection<string> skillCodes, bool englishAnswersOnly, CancellationToken ct)
        => (await SelectRoundAsync(learnerProfileId, skillCodes, englishAnswersOnly, ct)).Round;

    /// <summary>
    /// Returns the candidates behind the built round's items in round-item order, or an empty list
    /// when no round could be built.
    /// </summary>
    public async Task<IReadOnlyList<Jallenix.Models.Quests.PracticeCandidate>> SelectCandidatesAsync(Guid learnerProfileId, string skillCode, bool englishAnswersOnly, CancellationToken ct)
        => (await SelectRoundAsync(learnerProfileId, new[] { skillCode }, englishAnswersOnly, ct)).Candidates;

    /// <summary>
    /// Tries one skill at a time. The selector's first candidate for a remaining skill decides
    /// which skill is tried. A skill that cannot fill five items is dropped and the next pass
    /// starts over.
    /// </summary>
    private async Task<(JallenixMatchRound? Round, IReadOnlyList<Jallenix.Models.Quests.PracticeCandidate> Candidates)> SelectRoundAsync(Guid learnerProfileId, IReadOnlyCollection<string> skillCodes, bool englishAnswersOnly, CancellationToken ct)
    {
        if (learnerProfileId == Guid.Empty) throw new ArgumentException("Learner profile ID is required.", nameof(learnerProfileId));
        ArgumentNullException.ThrowIfNull(skillCodes);
        // Comparison is exact, so "Reading" with a capital letter is rejected.
        if (skillCodes.Count == 0 || skillCodes.Any(skill => skill is not ("reading" or "listening")))
            throw new ArgumentException("Jallenix Match requires Reading, Listening, or both.", nameof(skillCodes));

        // Duplicates are removed so each skill is tried at most once.
        var remainingSkills = skillCodes.Distinct(StringComparer.Ordinal).ToList();
        while (remainingSkills.Count > 0)
        {
            string? selectedSkill = null;
            var candidates = new List<Jallenix.Models.Quests.PracticeCandidate>();
            // Holds the keys gathered so far for this skill. It filters repeats out of each batch
            // and is sent along with every later request.
            var selectedKeys = new HashSet<string>(StringComparer.Ordinal);
            while (true)
            {
                // The first request spans all remaining skills; once a skill is chosen, later
                // requests ask only for that skill.
                var contextualCandidates = await _selector.SelectAsync(new PracticeSelectionRequest(
                    learnerProfileId,
                    selectedSkill is null ? [.. remainingSkills] : [selectedSkill],
                    [],
                    CandidatePoolSize,
                    CandidatePoolSize,
                    [.. selectedKeys]), ct);
                // Set only on the first pass. Example: with remaining [reading, listening] and a
                // first candidate for listening, listening is tried first.
                selectedSkill ??= contextualCandidates.FirstOrDefault(candidate => remainingSkills.Contains(candidate.SkillCode))?.SkillCode;
                // The selector offered nothing for any remaining skill, so no other skill is
                // tried.
                if (selectedSkill is null) return (null, []);
                // Add returns false for keys already held, so candidates seen in earlier batches
                // are skipped.
                var expandedCandidates = contextualCandidates
                    .Where(candidate => candidate.SkillCode == selectedSkill && selectedKeys.Add(candidate.LearningItemStableKey))
                    .ToArray();
                candidates.AddRange(expandedCandidates);

                // A handful of expanded candidates is insufficient. Distractors are drawn only from this exact candidate pool,
                // so Jallenix Match must keep selecting/expanding until it has five compatible answers or the pool is exhausted.
                if (expandedCandidates.Length == 0) break;
                // The whole accumulated pool is passed each time with multiplier 1, so earlier
                // candidates can still combine with new ones.
                var round = await CreateRoundCoreAsync(
                    learnerProfileId,
                    candidates.Select(candidate => new GameTestTarget(candidate.LearningItemStableKey, selectedSkill!, candidate.QuestStableKey, 1m)).ToArray(),
                    englishAnswersOnly,
                    ItemCount,
                    ct);
                // A null round or one with fewer than five items falls through, and the loop asks
                // the selector for more.
                if (round?.Items.Count == ItemCount)
                {
                    // Keys are unique because selectedKeys admitted each one only once.
                    var candidatesByKey = candidates.ToDictionary(candidate => candidate.LearningItemStableKey, StringComparer.Ordinal);
                    return (round, round.Items.Select(item => candidatesByKey[item.LearningItemStableKey]).ToArray());
                }
            }

            // Reached when a request brought no new candidates for this skill.
            remainingSkills.Remove(selectedSkill);
        }

        return (null, []);
    }

    /// <summary>
    /// Unlike the selection path, the item limit here equals the target count, so a target that
    /// cannot become an item makes the call throw instead of being dropped.
    /// </summary>
    public async Task<JallenixMatchRound?> CreateRoundAsync(Guid learnerProfileId, IReadOnlyList<GameTestTarget> targets, bool englishAnswersOnly, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(targets);
        if (targets.Count == 0) throw new ArgumentException("Jallenix Match requires at least one target.", nameof(targets));
        var targetSkillCodes = targets.Select(target => target.SkillCode).ToArray();
        // Example: [reading, reading] passes; [reading, listening] or [writing] throws.
        if (targetSkillCodes.Distinct(StringComparer.Ordinal).Count() != 1 || targetSkillCodes[0] is not ("reading" or "listening"))
            throw new ArgumentException("All Jallenix Match targets must use the same Reading or Listening skill.", nameof(targets));
        var multipliers = targets.Select(target => target.MasteryAwardMultiplier).ToArray();
        // Example: all 0.5 passes; a mix of 0.5 and 1, or any 1.2, throws.
        if (multipliers.Any(multiplier => multiplier is < 0 or > 1) || multipliers.Distinct().Count() != 1)
            throw new ArgumentException("All Jallenix Match targets must use the same mastery multiplier between zero and one.", nameof(targets));
        var round = await CreateRoundCoreAsync(learnerProfileId, targets, englishAnswersOnly, targets.Count, ct);
        if (round is null || round.Items.Count != targets.Count)
            throw new InvalidOperationException("Every assigned Jallenix Match target must resolve to a compatible item with distinct answers and pronunciations.");
        return round;
    }

    /// <summary>
    /// Skill and multiplier come only from the first target, and targets with no content are
    /// ignored.
    /// </summary>
    private async Task<JallenixMatchRound?> CreateRoundCoreAsync(Guid learnerProfileId, IReadOnlyList<GameTestTarget> targets, bool englishAnswersOnly, int itemLimit, CancellationToken ct)
    {
        var skillCode = targets[0].SkillCode;
        var content = await _content.GetItemsAsync([.. targets.Select(target => target.LearningItemStableKey)], ct);
        // ToDictionary throws if the repository returns two items with the same stable key.
        var contentByKey = content.ToDictionary(item => item.StableKey, StringComparer.Ordinal);
        // The round's item type is the first, in order of first appearance among targets with
        // content that passes the English-prompt rule, whose items fill itemLimit (else the last
        // tried); targets of other types are dropped.
        var roundItemTypes = targets.Select(target => contentByKey.GetValueOrDefault(target.LearningItemStableKey))
            .Where(item => item is not null && (!englishAnswersOnly || item.HasLearnerLanguagePrompt)).Select(item => item!.ItemTypeCode).Distinct();
        JallenixMatchItem[] items = [];
        foreach (var roundItemType in roundItemTypes)
        {
            // Recreated for each item type, so pronunciations kept under a rejected type do not
            // block the next one.
            var selectedPronunciations = new HashSet<string>(StringComparer.Ordinal);
            // Keeps target order, then takes the first item per exact answer text, the first per
            // prompt ignoring case, and the first per normalized pronunciation. Earlier targets
            // therefore win every tie.
            items = targets
                .Where(target => contentByKey.ContainsKey(target.LearningItemStableKey))
                .Select(target => contentByKey[target.LearningItemStableKey])
                .Where(item => item.ItemTypeCode == roundItemType
                    && (!englishAnswersOnly || item.HasLearnerLanguagePrompt)
                    && !string.IsNullOrWhiteSpace(item.AnswerText)
                    && !string.IsNullOrWhiteSpace(item.PromptText)
                    && (skillCode != "listening" || !string.IsNullOrWhiteSpace(item.PronunciationText)))
                .GroupBy(item => item.AnswerText, StringComparer.Ordinal)
                .Select(group => group.First())
                .GroupBy(item => item.PromptText, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First())
                .Where(item =>
                {
                    // Add runs lazily, so only items reached before Take stops have their
                    // pronunciations recorded.
                    var pronunciation = _pronunciations.Normalize(item.PronunciationText);
                    // An empty normalized pronunciation keeps the item for reading but drops it
                    // for listening.
                    return pronunciation.Length == 0 ? skillCode != "listening" : selectedPronunciations.Add(pronunciation);
                })
                .Take(itemLimit)
                .Select(item => new JallenixMatchItem(item.StableKey, item.AnswerText, item.PromptText, item.PronunciationText))
                .ToArray();
            // Otherwise the next type is tried and items is overwritten; if no type fills the
            // limit, the last type's items remain.
            if (items.Length == itemLimit) break;
        }
        // Selection callers treat null as a reason to keep expanding; the assigned-target caller
        // throws.
        if (items.Length == 0) return null;
        // The two tile lists are shuffled independently, so match and prompt tiles usually differ
        // in order.
        var matchTiles = items.OrderBy(_ => Random.Shared.Next()).Select(item => item.LearningItemStableKey).ToArray();
        var promptTiles = items.OrderBy(_ => Random.Shared.Next()).Select(item => item.LearningItemStableKey).ToArray();
        return new JallenixMatchRound(
            learnerProfileId,
            items,
            matchTiles,
            promptTiles,
            skillCode == "listening" ? ListeningDurationSeconds : ReadingDurationSeconds,
            skillCode,
            targets[0].MasteryAwardMultiplier);
    }

    /// <summary>
    /// Only computes a score and stores nothing. A correct match earns unmatchedItemCount, scaled
    /// by the multiplier and floored; a wrong one costs 5. Example: 4 unmatched at 0.5 earns 2, and
    /// 3 at 0.5 earns floor(1.5) = 1.
    /// </summary>
    public Task<JallenixMatchAttemptResult> RecordAttemptAsync(JallenixMatchRound round, string testingItemStableKey, string definitionItemStableKey, int unmatchedItemCount, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(round);
        // Must lie between one and the round's item count.
        if (unmatchedItemCount < 1 || unmatchedItemCount > round.Items.Count) throw new ArgumentOutOfRangeException(nameof(unmatchedItemCount));
        var testingItem = round.Items.SingleOrDefault(item => item.LearningItemStableKey == testingItemStableKey)
            ?? throw new ArgumentException("Testing item is not part of this round.", nameof(testingItemStableKey));
        var definitionItem = round.Items.SingleOrDefault(item => item.LearningItemStableKey == definitionItemStableKey)
            ?? throw new ArgumentException("Definition item is not part of this round.", nameof(definitionItemStableKey));
        // An attempt is correct only when both tiles point to the same item.
        var isCorrect = testingItem.LearningItemStableKey == definitionItem.LearningItemStableKey;
        var correctAward = isCorrect
            ? round.MasteryAwardMultiplier == 1m
                ? unmatchedItemCount
                : decimal.Floor(unmatchedItemCount * round.MasteryAwardMultiplier)
            : 0m;
        return Task.FromResult(new JallenixMatchAttemptResult(isCorrect, isCorrect ? correctAward : -5m));
    }

    /// <summary>
    /// Scores attempts in the order given and sends one evidence record per attempt. Only correct
    /// awards are doubled.
    /// </summary>
    public async Task<decimal> CompleteRoundAsync(
        JallenixMatchRound round,
        IReadOnlyList<JallenixMatchRecordedAttempt> attempts,
        bool doubleMasteryAwards,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(round);
        ArgumentNullException.ThrowIfNull(attempts);

        var total = 0m;
        foreach (var attempt in attempts)
        {
            // Learning evidence is always recorded through the canonical Learning service.
            var result = await RecordAttemptAsync(round, attempt.TestingItemStableKey, attempt.DefinitionItemStableKey, attempt.UnmatchedItemCount, ct);
            var correctAward = result.IsCorrect
                ? result.MasteryChange * (doubleMasteryAwards ? 2m : 1m)
                : 0m;
            // Lists every other item in the round, whether or not the attempt was correct.
            var incorrectItems = round.Items
                .Where(item => item.LearningItemStableKey != attempt.TestingItemStableKey)
                .Select(item => new LearningItemReference(item.LearningItemStableKey))
                .ToArray();
            await _learning.RecordResultAsync(new LearningEvidence(
                    round.LearnerProfileId,
                    new LearningItemReference(attempt.TestingItemStableKey),
                    round.SkillCode,
                    result.IsCorrect,
                    result.IsCorrect ? null : new LearningItemReference(attempt.DefinitionItemStableKey),
                    incorrectItems,
                    correctAward),
                ct);
            // Example: a correct attempt with 3 unmatched and doubling adds 6; a wrong attempt
            // subtracts 5, while its evidence carries 0.
            total += result.IsCorrect ? correctAward : result.MasteryChange;
        }

        return total;
    }
}
