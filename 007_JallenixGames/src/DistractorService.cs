/*
 * Picks up to a requested number of wrong-answer items for a target learning item, and caches the
 * results when a practice queue is supplied. GetDistractorsAsync validates the request, then looks
 * up a cache entry keyed by the request, the queue's version and a per-learner-and-skill learning
 * version; on a miss it calls BuildDistractorsAsync. A build loads the target, the learner's
 * recorded confusions and the queued and active-quest practice candidates. It keeps only
 * candidates that match the target's item type and writing system but sound different, then fills
 * the list with confusions first and low-mastery candidates after.
 * OnLearningEvidenceCommittedAsync bumps the learning version and evicts that learner and skill's
 * entries, so neither later lookups nor builds already running can serve or store older results.
 */
using Jallenix.Interface.Data.Games;
using Jallenix.Interface.Data.Learning;
using Jallenix.Interface.Games;
using Jallenix.Interface.Learning;
using Jallenix.Interface.Quests;
using Jallenix.Models.Games;
using Jallenix.Models.Learning;
using Jallenix.Models.Quests;
using System.Diagnostics;

namespace Jallenix.Games;

/// <summary>
/// Builds ranked, explainable distractors for a target item and caches prepared results per learner and skill.
/// </summary>
public sealed class DistractorService : IDistractorService, ILearningEvidenceCommittedHandler
{
    private readonly IDistractorContentRepository content;
    private readonly ILearnerProgressRepository progress;
    private readonly IQuestService quests;
    private readonly IPronunciationNormalizer pronunciations;
    private readonly IPracticeSelectionQueue? queue;
    private readonly object cacheGate = new();
    /// <summary>
    /// Cached results by full request plus versions; read and written only while holding cacheGate.
    /// </summary>
    private readonly Dictionary<PreparedKey, IReadOnlyList<DistractorCandidate>> prepared = [];
    /// <summary>
    /// Counter per learner and skill, raised once per committed evidence; a missing pair reads as
    /// 0.
    /// </summary>
    private readonly Dictionary<(Guid LearnerProfileId, string SkillCode), long> learningVersions = [];

    public DistractorService(
        IDistractorContentRepository content,
        ILearnerProgressRepository progress,
        IQuestService quests,
        IPronunciationNormalizer pronunciations,
        IPracticeSelectionQueue? queue = null)
    {
        this.content = content;
        this.progress = progress;
        // Only quests and pronunciations are null-checked here; queue may be null and then
        // disables caching.
        this.quests = quests ?? throw new ArgumentNullException(nameof(quests));
        this.pronunciations = pronunciations ?? throw new ArgumentNullException(nameof(pronunciations));
        this.queue = queue;
    }

    public async Task<IReadOnlyList<DistractorCandidate>> GetDistractorsAsync(DistractorRequest request, CancellationToken ct)
    {
        Validate(request);
        // Without a queue there is no version to key on, so every call builds afresh.
        if (queue is null)
        {
            return await BuildDistractorsAsync(request, ct);
        }

        IReadOnlyList<DistractorCandidate> results;
        PreparedKey key;
        lock (cacheGate)
        {
            // Both versions are part of the key, so after either changes, older entries can no
            // longer be hit.
            key = PreparedKey.From(request, queue.Version, learningVersions.GetValueOrDefault((request.LearnerProfileId, request.SkillCode)));
            if (prepared.TryGetValue(key, out IReadOnlyList<DistractorCandidate>? cached))
            {
                return cached;
            }
        }

        // The build runs outside the lock so its awaits don't block other callers; two concurrent
        // misses on one key both build, and the later store overwrites.
        results = await BuildDistractorsAsync(request, ct);
        lock (cacheGate)
        {
            // A result is cached only if neither version moved while it was being built; otherwise
            // it is returned to this caller but not stored.
            if (key.LearningVersion == learningVersions.GetValueOrDefault((request.LearnerProfileId, request.SkillCode))
                && key.QueueVersion == queue.Version)
            {
                // Entries of an older queue version or a superseded learning version can never
                // match again, so they are dropped rather than kept for good.
                foreach (PreparedKey stale in prepared.Keys.Where(entry => entry.QueueVersion != key.QueueVersion
                    || entry.LearningVersion != learningVersions.GetValueOrDefault((entry.LearnerProfileId, entry.SkillCode))).ToArray())
                {
                    prepared.Remove(stale);
                }
                prepared[key] = results;
            }
        }

        return results;
    }

    private async Task<IReadOnlyList<DistractorCandidate>> BuildDistractorsAsync(DistractorRequest request, CancellationToken ct)
    {
        Stopwatch timing = Stopwatch.StartNew();
        Validate(request);
        // A count of 0 passes Validate and yields an empty list without touching any repository.
        if (request.Count == 0)
        {
            return Array.Empty<DistractorCandidate>();
        }

        // The target is excluded so it is never offered as its own distractor; the set also grows
        // as items are chosen, so no key is picked twice.
        HashSet<string> excluded = request.ExcludedStableKeys.Append(request.TargetItemStableKey).ToHashSet(StringComparer.Ordinal);
        List<DistractorCandidate> selected = new(request.Count);
        GameContentItem? target = await content.GetItemAsync(request.TargetItemStableKey, ct);
        if (target is null)
        {
            return Array.Empty<DistractorCandidate>();
        }

        string targetPronunciation = pronunciations.Normalize(target.PronunciationText);
        long targetMilliseconds = timing.ElapsedMilliseconds;
        IReadOnlyList<LearnerConfusion> confusions = await progress.GetConfusionsAsync(
            request.LearnerProfileId,
            new LearningItemReference(request.TargetItemStableKey),
            request.SkillCode,
            ct);
        long confusionMilliseconds = timing.ElapsedMilliseconds - targetMilliseconds;

        // Peeks every queued candidate for this learner and skill.
        IReadOnlyList<PracticeCandidate> queued = queue?.Peek(request.LearnerProfileId, request.SkillCode, null, int.MaxValue)
            ?? Array.Empty<PracticeCandidate>();
        HashSet<string> queuedKeys = queued.Select(candidate => candidate.LearningItemStableKey)
            .ToHashSet(StringComparer.Ordinal);
        IReadOnlyList<PracticeCandidate> active = await quests.GetPracticeCandidatesAsync(request.LearnerProfileId, null, ct);
        // Active-quest entries come first, so when a key is both active and queued, DistinctBy
        // keeps the active one with its quest fields.
        PracticeCandidate[] candidates = active.Concat(queued)
            .Where(candidate => candidate.SkillCode == request.SkillCode && !excluded.Contains(candidate.LearningItemStableKey))
            .DistinctBy(candidate => candidate.LearningItemStableKey, StringComparer.Ordinal)
            .ToArray();

        string[] candidateKeys = candidates.Select(candidate => candidate.LearningItemStableKey).ToArray();
        if (candidateKeys.Length == 0)
        {
            return Array.Empty<DistractorCandidate>();
        }

        long queryMilliseconds = timing.ElapsedMilliseconds;
        IReadOnlyList<GameContentItem> items = await content.GetItemsAsync(candidateKeys, ct);
        // An item is eligible only if small forms are allowed or it isn't small, it shares the
        // target's item type and writing system, and it doesn't sound the same.
        HashSet<string> eligibleKeys = items.Where(item =>
        {
            if (!request.Eligibility.IncludeSmallForms && item.IsSmall) return false;
            if (item.ItemTypeCode != target.ItemTypeCode || item.WritingSystemCode != target.WritingSystemCode) return false;
            // An empty target pronunciation turns the sound check off; otherwise an item whose
            // normalized pronunciation equals the target's is dropped.
            return targetPronunciation.Length == 0 || !string.Equals(
                pronunciations.Normalize(item.PronunciationText),
                targetPronunciation,
                StringComparison.Ordinal);
        }).Select(item => item.StableKey).ToHashSet(StringComparer.Ordinal);

        if (eligibleKeys.Count == 0)
        {
            return Array.Empty<DistractorCandidate>();
        }

        IReadOnlyList<LearningItemProgress> progressByItem = await progress.GetProgressAsync(
            request.LearnerProfileId,
            eligibleKeys.Select(key => new LearningItemReference(key)).ToArray(),
            request.SkillCode,
            ct);
        Dictionary<string, decimal> masteryByKey = progressByItem.ToDictionary(row => row.LearningItem.StableKey, row => row.MasteryPercent, StringComparer.Ordinal);

        // Stored mastery replaces the candidate's own value when a progress row exists and is
        // clamped to 0–100; e.g. a stored 120 becomes 100. Ranking then puts lowest mastery first,
        // then queued items, then the request's own quest, then quest item order, quest order and
        // finally the key.
        PracticeCandidate[] rankedActive = candidates
            .Where(candidate => eligibleKeys.Contains(candidate.LearningItemStableKey))
            .Select(candidate => candidate with
            {
                CurrentMastery = Math.Clamp(
                    masteryByKey.GetValueOrDefault(candidate.LearningItemStableKey, candidate.CurrentMastery),
                    0m,
                    100m)
            })
            .OrderBy(candidate => candidate.CurrentMastery)
            .ThenBy(candidate => queuedKeys.Contains(candidate.LearningItemStableKey) ? 0 : 1)
            .ThenBy(candidate => candidate.QuestStableKey == request.QuestStableKey ? 0 : 1)
            .ThenBy(candidate => candidate.QuestItemSortOrder)
            .ThenBy(candidate => candidate.QuestSortOrder)
            .ThenBy(candidate => candidate.LearningItemStableKey, StringComparer.Ordinal)
            .ToArray();
        Dictionary<string, decimal> masteryByEligibleKey = rankedActive.ToDictionary(candidate => candidate.LearningItemStableKey, candidate => candidate.CurrentMastery, StringComparer.Ordinal);

        // Confusions above 0% with an eligible partner are taken strongest first, ties going to
        // lower mastery, then higher count, then the most recent update.
        foreach (LearnerConfusion confusion in confusions
            .Where(value => value.ConfusionPercent > 0 && eligibleKeys.Contains(value.ConfusedWithItem.StableKey))
            .OrderByDescending(value => value.ConfusionPercent)
            .ThenBy(value => masteryByEligibleKey[value.ConfusedWithItem.StableKey])
            .ThenByDescending(value => value.ConfusionCount)
            .ThenByDescending(value => value.LastUpdatedUtc))
        {
            if (selected.Count == request.Count)
            {
                break;
            }
            // Add returns false for an excluded or already chosen key, which is skipped without
            // using up a slot.
            if (!excluded.Add(confusion.ConfusedWithItem.StableKey))
            {
                continue;
            }

            // Example: 35% over 120 occurrences scores 10,000 + 350 + 99 = 10,449; since the
            // percent is above 0, every confusion scores above the 5,000 given to quest
            // candidates.
            selected.Add(new DistractorCandidate(
                confusion.ConfusedWithItem.StableKey,
                10_000 + (confusion.ConfusionPercent * 10) + (int)Math.Min(confusion.ConfusionCount, 99L),
                "confusion"));
        }

        // Remaining slots go to ranked candidates in order, skipping any already chosen as
        // confusions.
        foreach (PracticeCandidate candidate in rankedActive)
        {
            if (selected.Count == request.Count)
            {
                break;
            }
            string key = candidate.LearningItemStableKey;
            if (!excluded.Add(key))
            {
                continue;
            }

            selected.Add(new DistractorCandidate(
                key,
                5_000,
                "active-quest"));
        }

        return selected.ToArray();
    }

    public Task OnLearningEvidenceCommittedAsync(LearningEvidence evidence, CancellationToken cancellationToken)
    {
        lock (cacheGate)
        {
            (Guid LearnerProfileId, string SkillCode) profileSkill = (evidence.LearnerProfileId, evidence.SkillCode);
            // Raising the version also makes any build already under way for this pair fail the
            // check before it is stored.
            learningVersions[profileSkill] = learningVersions.GetValueOrDefault(profileSkill) + 1;
            // Entries for other learners or skills stay cached.
            foreach (PreparedKey key in prepared.Keys.Where(key => key.LearnerProfileId == evidence.LearnerProfileId && key.SkillCode == evidence.SkillCode).ToArray())
            {
                prepared.Remove(key);
            }
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Throws on a null request or exclusion list, an empty learner ID, a blank target key, an
    /// unsupported skill code or a negative count.
    /// </summary>
    private static void Validate(DistractorRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(request.ExcludedStableKeys);
        if (request.LearnerProfileId == Guid.Empty) throw new ArgumentException("Learner profile ID is required.", nameof(request));
        if (string.IsNullOrWhiteSpace(request.TargetItemStableKey)) throw new ArgumentException("Target item stable key is required.", nameof(request));
        if (!SkillCodes.IsSupported(request.SkillCode)) throw new ArgumentException("A supported skill code is required.", nameof(request));
        if (request.Count < 0) throw new ArgumentOutOfRangeException(nameof(request), "Distractor count cannot be negative.");
    }

    /// <summary>
    /// Record equality compares every field, so a cache hit needs the same learner, target, skill,
    /// count, quest, small-form setting, exclusions and both versions.
    /// </summary>
    private sealed record PreparedKey(Guid LearnerProfileId, string TargetItemStableKey, string SkillCode, int Count, string QuestStableKey, bool IncludeSmallForms, string Exclusions, long QueueVersion, long LearningVersion)
    {
        /// <summary>
        /// A null quest key becomes an empty string, and exclusions are sorted before joining, so
        /// ["b","a"] and ["a","b"] both give "a|b" and share an entry.
        /// </summary>
        public static PreparedKey From(DistractorRequest request, long queueVersion, long learningVersion)
            => new(
                request.LearnerProfileId,
                request.TargetItemStableKey,
                request.SkillCode,
                request.Count,
                request.QuestStableKey ?? string.Empty,
                request.Eligibility.IncludeSmallForms,
                string.Join('|', request.ExcludedStableKeys.Order(StringComparer.Ordinal)),
                queueVersion,
                learningVersion);
    }
}
