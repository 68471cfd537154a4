/*
 * Keeps a queue of practice candidates for each learner and skill, filled on background tasks from
 * the practice provider, and draws game batches from those queues. SelectAsync gets or builds the
 * queues for the requested skills and copies their live candidates. It filters them by exclusions,
 * eligibility and available content, picks one skill queue, then picks a first item and fills the
 * batch with items of the same skill and item type. Served items move from Live to Consumed, and a
 * low queue starts a refill. A per-queue generation counter lets Invalidate and recycling discard
 * rebuilds started before them.
 */
using Jallenix.Interface.Games;
using Jallenix.Interface.Data.Games;
using Jallenix.Interface.Learning;
using Jallenix.Interface.Quests;
using Jallenix.Interface.Platform.Preferences;
using Jallenix.Models.Games;
using Jallenix.Models.Quests;

namespace Jallenix.Games;

/// <summary>
/// Chooses practice items from per-learner, per-skill candidate queues.
///
/// Candidates come from the practice provider and are kept in a queue per learner
/// and skill that refills in the background. Selection balances between skills and
/// weights items toward weaker and less recently practised knowledge, while
/// occasionally mixing in knowledge-retention items.
/// </summary>
public sealed class PracticeItemSelector : IPracticeItemSelector, IPracticeSelectionQueue, IDisposable
{
    /// <summary>
    /// Caps the refill threshold, which is min(25, CandidatePoolSize / 2): a pool of 100 refills
    /// below 25 live items, a pool of 30 below 15.
    /// </summary>
    private const int RefillLowWaterMark = 25;
    private readonly IPracticeProvider _practice;
    private readonly TimeProvider _timeProvider;
    private readonly Random _random;
    private readonly Jallenix.Interface.Platform.Pronunciation.IPronunciationService? _pronunciation;
    private readonly IDistractorContentRepository? _content;
    private readonly IQuestSelectionNotifications? _questChanges;
    private readonly ILearningItemActivationNotifications? _activations;
    private readonly IGamePreferences? _preferences;
    /// <summary>
    /// Guards _states, _lastSkillSelections and _skillSelectionSequence; each queue's own fields
    /// are guarded by its QueueState.Sync instead.
    /// </summary>
    private readonly object _statesGate = new();
    private readonly Dictionary<QueueKey, QueueState> _states = [];
    /// <summary>
    /// Sequence number at which each queue was last picked by SelectSkillQueue; a missing key reads
    /// as 0, meaning never picked.
    /// </summary>
    private readonly Dictionary<QueueKey, long> _lastSkillSelections = [];
    private long _skillSelectionSequence;

    /// <summary>
    /// Incremented through Interlocked by Invalidate and by practice-skill preference changes, so
    /// it is read with Interlocked.Read as well.
    /// </summary>
    public long Version => Interlocked.Read(ref _version);
    private long _version;

    /// <summary>
    /// Uses the shared Random instance and no notification sources, so queues only reset through
    /// explicit Invalidate or Refresh calls.
    /// </summary>
    public PracticeItemSelector(
        IPracticeProvider practice,
        TimeProvider timeProvider,
        Jallenix.Interface.Platform.Pronunciation.IPronunciationService? pronunciation,
        IDistractorContentRepository? content)
        : this(practice, timeProvider, Random.Shared, pronunciation, content)
    {
    }

    public PracticeItemSelector(
        IPracticeProvider practice,
        TimeProvider timeProvider,
        Random random,
        Jallenix.Interface.Platform.Pronunciation.IPronunciationService? pronunciation = null,
        IDistractorContentRepository? content = null)
        : this(practice, timeProvider, random, pronunciation, content, null, null, null)
    {
    }

    /// <summary>
    /// Subscribes only to the notification sources that are non-null; Dispose removes these same
    /// handlers.
    /// </summary>
    public PracticeItemSelector(
        IPracticeProvider practice,
        TimeProvider timeProvider,
        Random random,
        Jallenix.Interface.Platform.Pronunciation.IPronunciationService? pronunciation,
        IDistractorContentRepository? content,
        IQuestSelectionNotifications? questChanges,
        ILearningItemActivationNotifications? activations,
        IGamePreferences? preferences)
    {
        _practice = practice;
        _timeProvider = timeProvider;
        _random = random;
        _pronunciation = pronunciation;
        _content = content;
        _questChanges = questChanges;
        _activations = activations;
        _preferences = preferences;

        if (_questChanges is not null)
        {
            _questChanges.SelectionChanged += OnQuestSelectionChanged;
        }

        if (_activations is not null)
        {
            _activations.LearningItemsActivated += OnLearningItemsActivated;
        }

        if (_preferences is not null)
        {
            _preferences.PracticeSkillsChanged += OnPracticeSkillsChanged;
        }
    }

    public Task<IReadOnlyList<PracticeCandidate>> SelectAsync(
        PracticeSelectionRequest request,
        CancellationToken ct)
    {
        return SelectCoreAsync(request, null, ct);
    }

    /// <summary>
    /// Requires a filter; the other overload passes null, which skips the eligibility step
    /// entirely.
    /// </summary>
    public async Task<IReadOnlyList<PracticeCandidate>> SelectAsync(
        PracticeSelectionRequest request,
        IPracticeCandidateEligibility eligibility,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(eligibility);
        return await SelectCoreAsync(request, eligibility, ct);
    }

    /// <summary>
    /// allowRecycle is true on the first call and false on the recursive retry, so each call
    /// recycles queues at most once and otherwise returns an empty list.
    /// </summary>
    private async Task<IReadOnlyList<PracticeCandidate>> SelectCoreAsync(
        PracticeSelectionRequest request,
        IPracticeCandidateEligibility? eligibility,
        CancellationToken ct,
        bool allowRecycle = true)
    {
        Validate(request);

        var supportedSkills = request.SupportedSkillCodes;
        // Listening is dropped only when a pronunciation service exists and reports itself
        // unavailable; a request for listening alone then ends up with no skills and returns
        // empty.
        if (supportedSkills.Contains("listening", StringComparer.Ordinal) && _pronunciation is not null)
        {
            if (!await _pronunciation.IsAvailableAsync(ct))
            {
                supportedSkills = supportedSkills.Where(code => code != "listening").ToArray();
            }
        }
        if (supportedSkills.Count == 0)
            return [];

        // Each GetQueueAsync waits for that queue's current rebuild, so the snapshots below see
        // filled queues when the provider has anything.
        var states = await Task.WhenAll(supportedSkills.Select(skill =>
            GetQueueAsync(request.LearnerProfileId, skill, request.CandidatePoolSize, ct)));
        var candidatesByState = new List<(QueueState State, IReadOnlyList<PracticeCandidate> Candidates, IReadOnlyDictionary<string, GameContentItem>? Renderable)>();
        foreach (var queue in states)
        {
            // Copies Live under the queue lock because a background rebuild may replace the list
            // at any time.
            lock (queue.Sync)
                candidatesByState.Add((queue, queue.Live.ToArray(), queue.Renderable));
        }

        if (request.ExcludedLearningItemStableKeys is { Count: > 0 })
        {
            // Exclusions match by ordinal item key and apply to every skill's candidates.
            var excluded = request.ExcludedLearningItemStableKeys.ToHashSet(StringComparer.Ordinal);
            candidatesByState = candidatesByState
                .Select(entry => (
                    entry.State,
                    (IReadOnlyList<PracticeCandidate>)entry.Candidates.Where(candidate =>
                        !excluded.Contains(candidate.LearningItemStableKey)).ToArray(),
                    entry.Renderable))
                .ToList();
        }

        if (eligibility is not null)
        {
            for (var index = 0; index < candidatesByState.Count; index++)
            {
                var entry = candidatesByState[index];
                // Empty lists skip the eligibility call.
                IReadOnlyList<PracticeCandidate> filtered = entry.Candidates.Count == 0
                    ? Array.Empty<PracticeCandidate>()
                    : await eligibility.GetEligibleAsync(request.LearnerProfileId, entry.Candidates, ct);
                candidatesByState[index] = (entry.State, filtered, entry.Renderable);
            }
        }

        // When a queue has a content map, candidates without content are dropped; a null map (no
        // repository, or an empty fetch) keeps every candidate.
        candidatesByState = candidatesByState
            .Select(entry =>
            {
                if (entry.Renderable is null)
                    return entry;
                var visible = entry.Candidates
                    .Where(candidate =>
                        entry.Renderable.ContainsKey(candidate.LearningItemStableKey))
                    .ToArray();
                return (entry.State, (IReadOnlyList<PracticeCandidate>)visible, entry.Renderable);
            })
            .ToList();

        var available = candidatesByState
            .Where(entry => entry.Candidates.Count > 0)
            .ToArray();
        // Nothing is left in any queue: recycling clears Consumed and refetches, so already-served
        // items can come back, and the retry runs once.
        if (available.Length == 0)
        {
            if (!allowRecycle)
                return [];
            await Task.WhenAll(states.Select(state => RecycleQueueAsync(state, ct)));
            return await SelectCoreAsync(request, eligibility, ct, false);
        }

        var selected = SelectSkillQueue(available);
        var state = selected.State;
        var candidates = selected.Candidates;
        var renderable = selected.Renderable;
        var now = _timeProvider.GetUtcNow();
        // The first item comes from the whole chosen queue; the rest of the batch is limited to
        // its skill and, when known, its item type.
        var first = SelectNext(candidates, request.RecentHistory, now);
        var selection = new List<PracticeCandidate>(request.ItemCount) { first };

        // Item type comes from the content map; it is null when the queue has no map.
        var selectedItemType = renderable is not null &&
            renderable.TryGetValue(first.LearningItemStableKey, out var selectedItem)
                ? selectedItem.ItemTypeCode
                : null;
        var remaining = candidates
            .Where(candidate => candidate.SkillCode == first.SkillCode &&
                                candidate.LearningItemStableKey != first.LearningItemStableKey)
            .ToList();
        // Example: if the first item's type is "A", only candidates whose content also has type
        // "A" remain, so the batch may be shorter than ItemCount.
        if (renderable is not null && selectedItemType is not null)
        {
            remaining.RemoveAll(candidate =>
                !renderable.TryGetValue(candidate.LearningItemStableKey, out var item) ||
                item.ItemTypeCode != selectedItemType);
        }

        // Each pick is removed from the pool, so a batch never repeats an item; the loop stops
        // early when the pool runs out.
        while (selection.Count < request.ItemCount && remaining.Count > 0)
        {
            var next = SelectNext(remaining, request.RecentHistory, now);
            selection.Add(next);
            remaining.Remove(next);
        }

        // Removal matches on key and skill, not on the object, because Live may have been replaced
        // since the snapshot; recording the pair in Consumed keeps later merges from adding it
        // back.
        lock (state.Sync)
        {
            foreach (var item in selection)
            {
                state.Live.RemoveAll(candidate =>
                    candidate.LearningItemStableKey == item.LearningItemStableKey &&
                    candidate.SkillCode == item.SkillCode);
                state.Consumed.Add((item.LearningItemStableKey, item.SkillCode));
            }
            // No refill starts here when the last fetch returned fewer than Capacity items.
            // Example: pool 40 gives a threshold of min(25, 20) = 20, so 19 live items start a
            // rebuild that keeps them.
            if (state.ProviderFilledCapacity &&
                state.Live.Count < Math.Min(RefillLowWaterMark, request.CandidatePoolSize / 2))
            {
                StartRebuild(state, preserveLive: true);
            }
        }

        return selection;
    }

    /// <summary>
    /// Bumping Generation makes any running rebuild drop its result and forces StartRebuild to
    /// start a new task, which this method then waits for.
    /// </summary>
    private async Task RecycleQueueAsync(QueueState state, CancellationToken ct)
    {
        Task rebuild;
        lock (state.Sync)
        {
            state.Generation++;
            state.Live.Clear();
            state.Consumed.Clear();
            state.Renderable = null;
            StartRebuild(state, false);
            rebuild = state.Rebuild!;
        }

        await rebuild.WaitAsync(ct);
    }

    /// <summary>
    /// Reads live candidates without fetching, consuming or waiting. It uses every queue of the
    /// learner that covers the skill, treats a blank quest key as matching all, de-duplicates by
    /// item key and returns at most count items.
    /// </summary>
    public IReadOnlyList<PracticeCandidate> Peek(
        Guid learnerProfileId,
        string skillCode,
        string? questStableKey,
        int count)
    {
        if (count <= 0)
            return [];

        QueueState[] states;
        lock (_statesGate)
        {
            states = _states
                .Where(pair => pair.Key.LearnerProfileId == learnerProfileId &&
                               pair.Value.Skills.Contains(skillCode, StringComparer.Ordinal))
                .Select(pair => pair.Value)
                .ToArray();
        }

        return states
            .SelectMany(state =>
            {
                lock (state.Sync) return state.Live.ToArray();
            })
            .Where(candidate => candidate.SkillCode == skillCode &&
                                (string.IsNullOrWhiteSpace(questStableKey) ||
                                 candidate.QuestStableKey == questStableKey))
            .DistinctBy(candidate => candidate.LearningItemStableKey, StringComparer.Ordinal)
            .Take(count)
            .ToArray();
    }

    /// <summary>
    /// A null learner resets every queue. Each queue gets a new generation, empty Live, Consumed
    /// and content map, and a fresh rebuild that is not awaited.
    /// </summary>
    public void Invalidate(Guid? learnerProfileId = null)
    {
        Interlocked.Increment(ref _version);
        QueueState[] states;
        lock (_statesGate)
        {
            states = _states
            .Where(pair => learnerProfileId is null || pair.Key.LearnerProfileId == learnerProfileId)
            .Select(pair => pair.Value)
            .ToArray();
        }

        foreach (var state in states)
        {
            lock (state.Sync)
            {
                state.Generation++;
                state.Live.Clear();
                state.Consumed.Clear();
                state.Renderable = null;
                StartRebuild(state, false);
            }
        }
    }

    /// <summary>
    /// Rebuilds that append newly fetched items after the current live ones, keeping Consumed and
    /// Generation. A rebuild still running for the same generation is left alone, and no new one
    /// starts.
    /// </summary>
    public void Refresh(Guid learnerProfileId)
    {
        QueueState[] states;
        lock (_statesGate)
        {
            states = _states
                .Where(pair => pair.Key.LearnerProfileId == learnerProfileId)
                .Select(pair => pair.Value)
                .ToArray();
        }

        foreach (var state in states)
        {
            lock (state.Sync)
                StartRebuild(state, preserveLive: true);
        }
    }

    /// <summary>
    /// Capacity is fixed when a queue is first created; later requests with another pool size reuse
    /// it. A rebuild starts only when Live is empty; otherwise this waits on the last rebuild task,
    /// finished or not.
    /// </summary>
    private async Task<QueueState> GetQueueAsync(
        Guid learnerProfileId,
        string skill,
        int capacity,
        CancellationToken ct)
    {
        var key = new QueueKey(learnerProfileId, skill);
        Task rebuild;
        QueueState state;
        lock (_statesGate)
        {
            if (!_states.TryGetValue(key, out state!))
            {
                state = new QueueState(key, skill, capacity);
                _states.Add(key, state);
            }
        }
        lock (state.Sync)
        {
            if (state.Live.Count == 0)
                StartRebuild(state, preserveLive: false);
            rebuild = state.Rebuild!;
        }

        // Cancellation only stops this wait; the rebuild itself runs on with
        // CancellationToken.None.
        await rebuild.WaitAsync(ct);
        return state;
    }

    /// <summary>
    /// A queue's weight is the number of selections since it was last picked, plus one; a queue
    /// never picked gets sequence + 2. Example: at sequence 10, a queue last picked at 9 weighs 2,
    /// one at 4 weighs 7, and a new one weighs 12, out of 21.
    /// </summary>
    private (QueueState State, IReadOnlyList<PracticeCandidate> Candidates, IReadOnlyDictionary<string, GameContentItem>? Renderable) SelectSkillQueue(
        IReadOnlyList<(QueueState State, IReadOnlyList<PracticeCandidate> Candidates, IReadOnlyDictionary<string, GameContentItem>? Renderable)> available)
    {
        // A single queue is still recorded, so the shared sequence keeps advancing.
        if (available.Count == 1)
        {
            RememberSkillSelection(available[0].State.Key);
            return available[0];
        }

        Dictionary<QueueKey, long> lastSelections;
        long sequence;
        // Takes the sequence and last picks under the gate; weights are computed outside it.
        lock (_statesGate)
        {
            sequence = _skillSelectionSequence;
            lastSelections = available.ToDictionary(
                entry => entry.State.Key,
                entry => _lastSkillSelections.GetValueOrDefault(entry.State.Key));
        }

        var balanced = available.Select(entry =>
        {
            var last = lastSelections[entry.State.Key];
            var distance = last == 0 ? sequence + 2 : Math.Max(1, sequence - last + 1);
            return (entry, Weight: (double)distance);
        }).ToArray();

        // Roulette draw over the weights; the default of the last entry covers rounding that
        // leaves remaining slightly above zero.
        var remaining = _random.NextDouble() * balanced.Sum(value => value.Weight);
        var selected = balanced[^1].entry;
        foreach (var entry in balanced)
        {
            remaining -= entry.Weight;
            if (remaining <= 0)
            {
                selected = entry.entry;
                break;
            }
        }

        RememberSkillSelection(selected.State.Key);
        return selected;
    }

    private void RememberSkillSelection(QueueKey key)
    {
        lock (_statesGate)
        {
            var sequence = ++_skillSelectionSequence;
            _lastSkillSelections[key] = sequence;
        }
    }

    /// <summary>
    /// Callers hold state.Sync. It skips only when an unfinished rebuild belongs to the current
    /// generation; any other case starts a new task.
    /// </summary>
    private void StartRebuild(QueueState state, bool preserveLive)
    {
        var generation = state.Generation;
        if (state.Rebuild is { IsCompleted: false } && state.RebuildGeneration == generation)
            return;
        state.RebuildGeneration = generation;
        state.Rebuild = Task.Run(async () =>
        {
            // Fetches without a token, so one caller's cancellation cannot abort a refill other
            // callers wait on.
            var candidates = await _practice.GetCandidatesAsync(
                state.Key.LearnerProfileId,
                state.Skills,
                state.Capacity,
                CancellationToken.None);
            Dictionary<string, GameContentItem>? renderable = null;
            // Content is looked up only with a repository and a non-empty fetch; otherwise the map
            // stays null and content filtering is off for this queue.
            if (_content is not null && candidates.Count > 0)
            {
                renderable = (await _content.GetItemsAsync(
                        candidates.Select(candidate => candidate.LearningItemStableKey).ToArray(),
                        CancellationToken.None))
                    .ToDictionary(item => item.StableKey, StringComparer.Ordinal);
            }
            lock (state.Sync)
            {
                // A generation change since the start means Invalidate or a recycle happened, so
                // this result is dropped.
                if (state.Generation != generation)
                    return;
                // Kept live items come first, followed by fetched ones that are neither consumed
                // nor duplicates by key and skill, truncated to Capacity. Example: capacity 5, two
                // live items, six fetched with one consumed and one duplicate gives 2 + 4, cut to
                // 5.
                var existing = preserveLive
                    ? state.Live.ToArray()
                    : Array.Empty<PracticeCandidate>();
                var known = existing.Select(CandidateIdentity).ToHashSet();
                var fresh = candidates.Where(candidate =>
                    !state.Consumed.Contains(CandidateIdentity(candidate)) &&
                    known.Add(CandidateIdentity(candidate)));
                state.Live = existing.Concat(fresh).Take(state.Capacity).ToList();
                // When every fetched item was already consumed and nothing is live, Consumed is
                // reset and the raw fetch is used, so the queue does not stay empty.
                if (state.Live.Count == 0 && state.Consumed.Count > 0)
                {
                    state.Consumed.Clear();
                    state.Live = candidates.Take(state.Capacity).ToList();
                }
                // Live items kept from before may be missing from this fetch, so their content
                // carries over from the previous Renderable and they stay showable.
                foreach (var candidate in existing)
                    if (renderable is not null && state.Renderable?.TryGetValue(candidate.LearningItemStableKey, out var item) == true)
                        renderable.TryAdd(candidate.LearningItemStableKey, item);
                state.Renderable = renderable;
                // Judged on the raw fetch count, before consumed or duplicate items are removed.
                state.ProviderFilledCapacity = candidates.Count >= state.Capacity;
            }
        });
    }

    /// <summary>
    /// Two candidates are the same item when both key and skill match.
    /// </summary>
    private static (string LearningItemStableKey, string SkillCode) CandidateIdentity(PracticeCandidate candidate) =>
        (candidate.LearningItemStableKey, candidate.SkillCode);

    /// <summary>
    /// A quest selection change resets the learner's queues completely.
    /// </summary>
    private void OnQuestSelectionChanged(object? sender, QuestSelectionChangedEventArgs args)
    {
        Invalidate(args.LearnerProfileId);
    }

    /// <summary>
    /// Newly activated items are merged in without dropping live or consumed state.
    /// </summary>
    private void OnLearningItemsActivated(object? sender, LearningItemsActivatedEventArgs args)
    {
        Refresh(args.LearnerProfileId);
    }

    private sealed record QueueKey(Guid LearnerProfileId, string SkillCode);

    /// <summary>
    /// All mutable fields are read and written under Sync. RebuildGeneration starts at -1, so the
    /// first StartRebuild can never be skipped as a duplicate.
    /// </summary>
    private sealed class QueueState(QueueKey key, string skill, int capacity)
    {
        public object Sync { get; } = new();

        public QueueKey Key { get; } = key;
        public IReadOnlyList<string> Skills { get; } = [skill];
        public int Capacity { get; } = capacity;
        public int Generation { get; set; }
        public List<PracticeCandidate> Live { get; set; } = [];
        public HashSet<(string LearningItemStableKey, string SkillCode)> Consumed { get; } = [];
        public IReadOnlyDictionary<string, GameContentItem>? Renderable { get; set; }
        public Task? Rebuild { get; set; }
        public int RebuildGeneration { get; set; } = -1;
        public bool ProviderFilledCapacity { get; set; }
    }

    /// <summary>
    /// Drops every queue and skill-balancing record; running rebuilds finish into detached states,
    /// and the next selection creates new queues.
    /// </summary>
    private void OnPracticeSkillsChanged(object? sender, EventArgs args)
    {
        Interlocked.Increment(ref _version);
        lock (_statesGate)
        {
            _states.Clear();
            _lastSkillSelections.Clear();
        }
    }

    /// <summary>
    /// Unsubscribes and drops all queues; running rebuild tasks are not awaited.
    /// </summary>
    public void Dispose()
    {
        if (_questChanges is not null)
        {
            _questChanges.SelectionChanged -= OnQuestSelectionChanged;
        }
        if (_activations is not null)
        {
            _activations.LearningItemsActivated -= OnLearningItemsActivated;
        }
        if (_preferences is not null)
        {
            _preferences.PracticeSkillsChanged -= OnPracticeSkillsChanged;
        }
        lock (_statesGate)
        {
            _states.Clear();
            _lastSkillSelections.Clear();
        }
    }

    /// <summary>
    /// Items with the retain-knowledge quest key form a separate pool. When both pools are
    /// non-empty, one is drawn from it with probability 0.10; when there are no normal items, it is
    /// always used.
    /// </summary>
    private PracticeCandidate SelectNext(
        IReadOnlyCollection<PracticeCandidate> candidates,
        IReadOnlyList<PracticeSelectionHistoryItem> history,
        DateTimeOffset now)
    {
        var normal = candidates
            .Where(candidate => candidate.QuestStableKey != "system:retain-knowledge")
            .ToArray();
        var retained = candidates
            .Where(candidate => candidate.QuestStableKey == "system:retain-knowledge")
            .ToArray();

        if (normal.Length == 0)
            return SelectOldestRetained(retained, history);
        if (retained.Length == 0 || _random.NextDouble() >= 0.10)
            return SelectWeighted(normal, history, now);
        return SelectOldestRetained(retained, history);
    }

    /// <summary>
    /// Ordering puts items not at history position 0 first, then never-practised items, then the
    /// oldest practice time, then key and skill as a tie-break.
    /// </summary>
    private static PracticeCandidate SelectOldestRetained(
        IReadOnlyCollection<PracticeCandidate> candidates,
        IReadOnlyList<PracticeSelectionHistoryItem> history)
        => candidates
            .OrderBy(candidate => HistoryIndex(candidate, history) == 0)
            .ThenBy(candidate => candidate.LastPracticedUtc is not null)
            .ThenBy(candidate => candidate.LastPracticedUtc)
            .ThenBy(candidate => candidate.LearningItemStableKey, StringComparer.Ordinal)
            .ThenBy(candidate => candidate.SkillCode, StringComparer.Ordinal)
            .First();

    /// <summary>
    /// Roulette draw proportional to Weight; the final return covers rounding that leaves remaining
    /// slightly above zero.
    /// </summary>
    private PracticeCandidate SelectWeighted(
        IReadOnlyCollection<PracticeCandidate> candidates,
        IReadOnlyList<PracticeSelectionHistoryItem> history,
        DateTimeOffset now)
    {
        var weighted = candidates
            .Select(candidate => (candidate, Weight: Weight(candidate, history, now)))
            .ToArray();
        var total = weighted.Sum(value => value.Weight);
        var remaining = _random.NextDouble() * total;
        foreach (var value in weighted)
        {
            remaining -= value.Weight;
            if (remaining <= 0)
                return value.candidate;
        }
        return weighted[^1].candidate;
    }

    /// <summary>
    /// Mastery need is 1 to 101 and squared; staleness is 0 to 3000 (days capped at 30, times 100),
    /// or 5000 if never practised. Example: mastery 60, last practised 2 days ago gives 41² + 200 =
    /// 1881, and at history position 1 it is ×0.25 ≈ 470. The result is never below 1.
    /// </summary>
    private static double Weight(
        PracticeCandidate candidate,
        IReadOnlyList<PracticeSelectionHistoryItem> history,
        DateTimeOffset now)
    {
        var masteryNeed = (double)(101m - Math.Clamp(candidate.CurrentMastery, 0, 100));
        var stalenessDays = candidate.LastPracticedUtc is null
            ? 5000d
            : Math.Clamp((now - candidate.LastPracticedUtc.Value).TotalDays, 0, 30) * 100d;
        var base100 = masteryNeed * masteryNeed + stalenessDays;
        var multiplier = HistoryIndex(candidate, history) switch
        {
            0 => 0.05,
            1 => 0.25,
            2 => 0.50,
            >= 3 => 0.75,
            _ => 1.0,
        };
        return Math.Max(1, base100 * multiplier);
    }

    /// <summary>
    /// Position of the first history entry with the same key and skill, or -1 when absent, which
    /// gives full weight.
    /// </summary>
    private static int HistoryIndex(
        PracticeCandidate candidate,
        IReadOnlyList<PracticeSelectionHistoryItem> history)
    {
        for (var i = 0; i < history.Count; i++)
        {
            if (history[i].LearningItemStableKey == candidate.LearningItemStableKey &&
                history[i].SkillCode == candidate.SkillCode)
            {
                return i;
            }
        }
        return -1;
    }

    /// <summary>
    /// Excluded keys may be null but not blank; every skill code must pass SkillCodes.IsSupported.
    /// </summary>
    private static void Validate(PracticeSelectionRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(request.SupportedSkillCodes);
        ArgumentNullException.ThrowIfNull(request.RecentHistory);
        if (request.ExcludedLearningItemStableKeys?.Any(string.IsNullOrWhiteSpace) == true)
            throw new ArgumentException("Excluded learning item keys must not be blank.", nameof(request));
        if (request.LearnerProfileId == Guid.Empty)
            throw new ArgumentException("Learner profile ID is required.", nameof(request));
        if (request.ItemCount <= 0)
            throw new ArgumentOutOfRangeException(nameof(request), "Item count must be positive.");
        if (request.CandidatePoolSize <= 0)
            throw new ArgumentOutOfRangeException(nameof(request), "Candidate pool size must be positive.");
        if (request.SupportedSkillCodes.Count == 0 ||
            request.SupportedSkillCodes.Any(code => !SkillCodes.IsSupported(code)))
            throw new ArgumentException("At least one supported skill code is required.", nameof(request));
    }
}
