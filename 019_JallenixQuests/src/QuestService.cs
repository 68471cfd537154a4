/*
 * Builds a learner's practice curriculum from their active quest selections and keeps a per-skill
 * window of introduced learning items filled. Quests come from a repository with speaking
 * requirements removed, and a built-in Retain Knowledge quest covers every item the learner has
 * already practiced. Operations that change or read the window take one shared async gate and then
 * run CalculateAsync. CalculateAsync merges the selected quests into one ordered curriculum, loads
 * existing progress, and adds zero-mastery rows where a skill has too few items still being
 * learned. New rows are stored through the repositories and announced through optional publishers,
 * and each committed learning result schedules a background pass per profile.
 */
using Jallenix.Interface.Data.Learning;
using Jallenix.Interface.Data.Quests;
using Jallenix.Interface.Learning;
using Jallenix.Interface.Quests;
using Jallenix.Models.Learning;
using Jallenix.Models.Quests;

namespace Jallenix.Quests;

public sealed class QuestService : IQuestService, ILearningResultCommittedHandler, IDisposable
{
    private IQuestRepository _quests;
    private ILearnerQuestRepository _learnerQuests;
    private ILearnerProgressRepository _progress;
    /// <summary>
    /// Both publishers are optional, and every publish goes through ?., so a null publisher means
    /// no notification is sent.
    /// </summary>
    private ILearningItemActivationPublisher? _activations;
    private IQuestSelectionChangePublisher? _selectionChanges;
    /// <summary>
    /// One semaphore for all profiles, so selection changes, window checks and candidate reads run
    /// one at a time even across different learners.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Guards _maintenance and _disposed; the background loop checks its rebuild flag and removes
    /// its entry inside this lock, so a request cannot slip between the two.
    /// </summary>
    private readonly object _maintenanceGate = new();
    private readonly Dictionary<Guid, MaintenanceState> _maintenance = [];
    private bool _disposed;
    /// <summary>
    /// Built-in quest that never comes from the repository; its StableKey is compared throughout to
    /// route calls to special handling, and "all-existing" is its only accepted option code.
    /// </summary>
    private static QuestDefinition RetainKnowledgeDefinition { get; } = new(
        StableKey: "system:retain-knowledge",
        TargetLanguageCode: "",
        Title: "Retain Knowledge",
        Description: null,
        SortOrder: int.MaxValue,
        IsActive: true,
        Items: [],
        Options: [new QuestOption("all-existing", "Everything learned", 1, true, [])],
        IsFree: true);
    private readonly QuestPracticePacing _pacing;

    public QuestService(IQuestRepository quests, ILearnerQuestRepository learnerQuests, ILearnerProgressRepository progress,
        QuestPracticePacing? pacing = null, ILearningItemActivationPublisher? activations = null,
        IQuestSelectionChangePublisher? selectionChanges = null)
    {
        _quests = quests;
        _learnerQuests = learnerQuests;
        _progress = progress;
        _activations = activations;
        _selectionChanges = selectionChanges;
        // The default pacing goes through the same validation as a supplied one, so a bad value
        // throws from the constructor.
        _pacing = ValidatePacing(pacing ?? new QuestPracticePacing(5, 20));
    }

    public async Task<IReadOnlyList<QuestDefinition>> GetAvailableQuestsAsync(CancellationToken ct)
    {
        List<QuestDefinition> quests = [];
        // Repository quests are shown with speaking stripped, and Retain Knowledge is always
        // appended last.
        quests.AddRange((await _quests.GetAvailableAsync(ct)).Select(WithoutSpeakingRequirements));
        quests.Add(RetainKnowledgeDefinition);
        return quests.AsReadOnly();
    }

    public Task<IReadOnlyList<QuestSummary>> GetQuestsContainingItemAsync(string learningItemStableKey, CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(learningItemStableKey);
        return _quests.GetContainingItemAsync(learningItemStableKey.Trim(), ct);
    }

    public async Task<IReadOnlyList<LearnerQuestSelection>> GetSelectionsAsync(Guid profileId, CancellationToken ct)
    {
        IReadOnlyList<LearnerQuestSelection> selections = await _learnerQuests.GetAsync(profileId, false, ct);
        List<LearnerQuestSelection> normalized = [];
        foreach (LearnerQuestSelection selection in selections)
        {
            QuestDefinition? quest = await _quests.GetAsync(selection.QuestStableKey, ct);
            // A selection whose quest is not found is returned unchanged. Otherwise its stored
            // code is mapped onto the stripped options, so "reading-listening-speaking" reads back
            // as "reading-listening". If the stored code matches no option and is not
            // "speaking-only", ResolveOption throws and the whole call fails.
            normalized.Add(quest is null ? selection : selection with
            {
                SelectedOptionCode = ResolveOption(WithoutSpeakingRequirements(quest), selection.SelectedOptionCode).Code
            });
        }

        return normalized;
    }

    public async Task<bool> HasActiveQuestsAsync(Guid profileId, CancellationToken ct)
        => (await _learnerQuests.GetAsync(profileId, true, ct)).Count > 0;

    public async Task SetSelectionAsync(Guid profileId, string questKey, string optionCode, bool active, CancellationToken ct)
    {
        await _gate.WaitAsync(ct);
        try
        {
            // Validation runs before anything is written, so an unknown quest or option leaves the
            // stored selections untouched.
            QuestDefinition quest = await GetQuestAndValidateOption(questKey, optionCode, ct);
            LearnerQuestSelection selection = new(profileId, questKey, ResolveOption(quest, optionCode).Code, active);
            IReadOnlyList<LearnerQuestSelection> existing = await _learnerQuests.GetAsync(profileId, true, ct);
            // The new set drops any existing selection for this quest and adds the new one only
            // when active. Introductions are therefore computed for the state after the change,
            // while the inactive selection is still upserted.
            List<LearnerQuestSelection> selections = existing.Where(x => x.QuestStableKey != questKey).ToList();
            if (active) selections.Add(selection);
            Calculation calculation = await CalculateAsync(profileId, selections, ct);
            await _learnerQuests.UpsertWithIntroductionsAsync(selection, calculation.Additions, ct);
            // Publishing happens only after the upsert has stored the selection and its introduced
            // rows.
            PublishActivations(profileId, calculation.Additions);
            _selectionChanges?.Publish(profileId);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<EnsurePracticeWindowResult> EnsurePracticeWindowAsync(Guid profileId, CancellationToken ct)
    {
        await _gate.WaitAsync(ct);
        try
        {
            return await EnsurePracticeWindowCoreAsync(profileId, ct);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Returns at once without awaiting the pass. If a loop already exists for the profile, this
    /// only flags it to run one more pass instead of starting a second one. After Dispose no new
    /// loop starts.
    /// </summary>
    public Task OnLearningResultCommittedAsync(Guid profileId, CancellationToken ct)
    {
        MaintenanceState maintenance;
        lock (_maintenanceGate)
        {
            if (_disposed)
                return Task.CompletedTask;
            if (_maintenance.TryGetValue(profileId, out MaintenanceState? existing))
            {
                existing.RebuildRequested = true;
                return Task.CompletedTask;
            }

            maintenance = new MaintenanceState();
            _maintenance[profileId] = maintenance;
            maintenance.Task = Task.Run(async () =>
            {
                while (true)
                {
                    // CancellationToken.None is used because no caller waits on this loop.
                    // Any failure of the pass, such as ObjectDisposedException or an unknown quest
                    // key, is swallowed so the flag check below still runs and the entry is removed.
                    try { await EnsurePracticeWindowAsync(profileId, CancellationToken.None); }
                    catch (Exception) { }
                    lock (_maintenanceGate)
                    {
                        // Repeats while commits arrived during the previous pass. A commit
                        // arriving after this check finds no entry and starts a fresh loop, so no
                        // request is lost.
                        if (!_disposed && maintenance.RebuildRequested)
                        {
                            maintenance.RebuildRequested = false;
                            continue;
                        }
                        _maintenance.Remove(profileId);
                        break;
                    }
                }
            });
        }
        return Task.CompletedTask;
    }

    public async Task<QuestProgress> GetProgressAsync(Guid profileId, string questKey, CancellationToken ct)
    {
        // Retain Knowledge has no fixed items, so it reports no option or skill progress.
        if (questKey == RetainKnowledgeDefinition.StableKey)
            return new QuestProgress(questKey, [], []);
        QuestDefinition quest = WithoutSpeakingRequirements(await _quests.GetAsync(questKey, ct)
            ?? throw new ArgumentException("Unknown Quest stable key.", nameof(questKey)));
        // "speaking" is appended even though the stripped options no longer contain it, so
        // speaking progress is still reported per skill.
        string[] skills = quest.Options.SelectMany(x => x.SkillCodes).Append("speaking").Distinct(StringComparer.Ordinal).ToArray();
        Dictionary<(string Stable, string Skill), LearningItemProgress> progress = await LoadProgressAsync(profileId,
            quest.Items.Select(x => x.LearningItemStableKey), skills, ct);
        // An option counts an item only when a progress row exists for every one of its skills;
        // mastery is not checked. An item with a reading row but no listening row does not count
        // toward a reading-and-listening option.
        QuestOptionProgress[] options = quest.Options.Select(option => new QuestOptionProgress(option.Code,
            quest.Items.Count(item => option.SkillCodes.All(skill => progress.ContainsKey((item.LearningItemStableKey, skill)))),
            quest.Items.Count)).ToArray();
        // Mastery must be strictly above 40: an item at 40 is not counted, one at 41 is, and an
        // item with no row compares as null and is not counted.
        QuestSkillProgress[] skillProgress = skills.Select(skill => new QuestSkillProgress(skill,
            quest.Items.Count(item => progress.GetValueOrDefault((item.LearningItemStableKey, skill))?.MasteryPercent > 40), quest.Items.Count)).ToArray();
        return new QuestProgress(questKey, options, skillProgress);
    }

    public async Task<IReadOnlyList<PracticeCandidate>> GetPracticeCandidatesAsync(Guid profileId,
        IReadOnlyCollection<string>? questKeys, CancellationToken ct)
    {
        await _gate.WaitAsync(ct);
        try
        {
            // The window is topped up, stored and published first. The recalculation below then
            // skips introductions and only reads the rows that now exist.
            await EnsurePracticeWindowCoreAsync(profileId, ct);
            // A null questKeys keeps every active selection. Otherwise only the listed quests take
            // part in building the curriculum.
            LearnerQuestSelection[] selections = (await _learnerQuests.GetAsync(profileId, true, ct))
                .Where(x => questKeys is null || questKeys.Contains(x.QuestStableKey)).ToArray();
            Calculation calculation = await CalculateAsync(profileId, selections, ct, false);
            List<PracticeCandidate> result = [];
            foreach (CurriculumItem item in calculation.Curriculum)
                foreach (SkillRequirement skill in item.Skills.Values)
                    if (calculation.Progress.TryGetValue((item.StableKey, skill.SkillCode), out LearningItemProgress? progress))
                        result.Add(new PracticeCandidate(skill.QuestStableKey, item.StableKey, skill.SkillCode,
                            progress.MasteryPercent, progress.LastPracticedUtc, skill.ItemSortOrder, skill.QuestSortOrder, skill.SkillSortOrder));
            // Lowest mastery comes first, then least recently practiced, where a null
            // LastPracticedUtc sorts before any date. Ties fall to item order, quest order, skill
            // order and then the item key compared ordinally.
            return result.OrderBy(x => x.CurrentMastery).ThenBy(x => x.LastPracticedUtc)
                .ThenBy(x => x.QuestItemSortOrder).ThenBy(x => x.QuestSortOrder).ThenBy(x => x.SkillSortOrder)
                .ThenBy(x => x.LearningItemStableKey, StringComparer.Ordinal).ToArray();
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Only sets the flag: a loop already running finishes its current pass and then exits, and the
    /// gate is not disposed.
    /// </summary>
    public void Dispose()
    {
        lock (_maintenanceGate)
        {
            _disposed = true;
        }
    }

    /// <summary>
    /// Takes no lock, so callers must already hold _gate. It stores the additions and then
    /// publishes their distinct item keys, even when that array is empty.
    /// </summary>
    private async Task<EnsurePracticeWindowResult> EnsurePracticeWindowCoreAsync(Guid profileId, CancellationToken ct)
    {
        IReadOnlyList<LearnerQuestSelection> selections = await _learnerQuests.GetAsync(profileId, true, ct);
        Calculation calculation = await CalculateAsync(profileId, selections, ct);
        await _progress.EnsureProgressAsync(calculation.Additions, ct);
        string[] additions = calculation.Additions.Select(x => x.LearningItem.StableKey).Distinct(StringComparer.Ordinal).ToArray();
        _activations?.Publish(profileId, additions);
        return new EnsurePracticeWindowResult(additions);
    }

    private void PublishActivations(Guid profileId, IReadOnlyCollection<LearningItemProgress> additions)
    {
        // An item introduced for two skills is published once, because keys are deduplicated
        // ordinally.
        _activations?.Publish(profileId, additions.Select(x => x.LearningItem.StableKey).Distinct(StringComparer.Ordinal).ToArray());
    }

    private async Task<Calculation> CalculateAsync(Guid profileId, IReadOnlyCollection<LearnerQuestSelection> selections, CancellationToken ct, bool addIntroductions = true)
    {
        IReadOnlyList<CurriculumItem> curriculum = await BuildCurriculumAsync(profileId, selections, ct);
        string[] skills = curriculum.SelectMany(x => x.Skills.Keys).Distinct(StringComparer.Ordinal).ToArray();
        Dictionary<(string Stable, string Skill), LearningItemProgress> progress = await LoadProgressAsync(profileId, curriculum.Select(x => x.StableKey), skills, ct);
        List<LearningItemProgress> additions = [];
        if (!addIntroductions)
            return new Calculation(curriculum, progress, additions);
        // Counts, per skill, the curriculum items whose requirement comes from a real quest and
        // whose mastery is below IntroductionMasteryPercent. Items with no row compare as null and
        // are not counted, and Retain Knowledge items never use up the window.
        Dictionary<string, int> active = skills.ToDictionary(skill => skill, skill => curriculum.Count(item =>
            item.Skills.ContainsKey(skill) && item.Skills[skill].QuestStableKey != RetainKnowledgeDefinition.StableKey && progress.GetValueOrDefault((item.StableKey, skill))?.MasteryPercent < _pacing.IntroductionMasteryPercent), StringComparer.Ordinal);
        // Items are visited in curriculum order, so earlier items are introduced first. Example:
        // with GlobalWindowSize 3 and two reading items active, only the first unintroduced
        // reading item gets a row.
        foreach (CurriculumItem item in curriculum)
            foreach (string skill in item.Skills.Keys)
                if (!progress.ContainsKey((item.StableKey, skill)) && active[skill] < _pacing.GlobalWindowSize)
                {
                    // The new row starts at zero mastery, which is below any valid threshold of 1
                    // or more, so it counts as active for later items.
                    LearningItemProgress row = new(profileId, new LearningItemReference(item.StableKey), skill, 0, 0, 0, null, null, null);
                    additions.Add(row);
                    // Also written into the progress map, so callers reading Calculation.Progress
                    // see the new row.
                    progress[(item.StableKey, skill)] = row;
                    active[skill]++;
                }

        return new Calculation(curriculum, progress, additions);
    }

    private async Task<IReadOnlyList<CurriculumItem>> BuildCurriculumAsync(Guid profileId, IReadOnlyCollection<LearnerQuestSelection> selections, CancellationToken ct)
    {
        Dictionary<string, CurriculumItem> combined = new(StringComparer.Ordinal);
        // Retain Knowledge is read after every quest, so a quest's order and requirements win
        // over it whatever the selection order.
        foreach (LearnerQuestSelection selection in selections.OrderBy(x => x.QuestStableKey == RetainKnowledgeDefinition.StableKey))
        {
            if (selection.QuestStableKey == RetainKnowledgeDefinition.StableKey)
            {
                ValidateRetainKnowledgeOption(selection.SelectedOptionCode);
                IReadOnlyList<LearningItemProgress> progress = await _progress.GetAllProgressAsync(profileId, ct);
                // Only rows with positive mastery on a learner-visible skill are kept for review.
                LearningItemProgress[] practiced = progress
                    .Where(row => row.MasteryPercent > 0 && SkillCodes.IsLearnerVisible(row.SkillCode)).ToArray();
                for (int itemIndex = 0; itemIndex < practiced.Length; itemIndex++)
                {
                    LearningItemProgress row = practiced[itemIndex];
                    if (!combined.TryGetValue(row.LearningItem.StableKey, out CurriculumItem? item))
                    {
                        // Retain Knowledge items take their order from the progress list and use
                        // int.MaxValue as the quest order. An item a quest places is already here,
                        // so it keeps that quest's order.
                        item = new CurriculumItem(row.LearningItem.StableKey, itemIndex + 1, int.MaxValue, []);
                        combined.Add(item.StableKey, item);
                    }

                    // TryAdd keeps a skill a quest already placed on this item. Skill order here
                    // is the next position in the item's skill dictionary.
                    item.Skills.TryAdd(row.SkillCode, new SkillRequirement(row.SkillCode, item.ItemSortOrder,
                        item.Skills.Count + 1, int.MaxValue, RetainKnowledgeDefinition.StableKey));
                }

                continue;
            }

            // An unknown quest key or invalid stored option throws here and aborts the whole
            // calculation.
            QuestDefinition quest = await GetQuestAndValidateOption(selection.QuestStableKey, selection.SelectedOptionCode, ct);
            QuestOption option = ResolveOption(quest, selection.SelectedOptionCode);
            foreach (QuestItem questItem in quest.Items)
            {
                if (!combined.TryGetValue(questItem.LearningItemStableKey, out CurriculumItem? item))
                {
                    item = new CurriculumItem(questItem.LearningItemStableKey, questItem.SortOrder, quest.SortOrder, []);
                    combined.Add(item.StableKey, item);
                }
                else if ((questItem.SortOrder, quest.SortOrder).CompareTo((item.ItemSortOrder, item.QuestSortOrder)) < 0)
                    combined[item.StableKey] = item = item with { ItemSortOrder = questItem.SortOrder, QuestSortOrder = quest.SortOrder };

                for (int index = 0; index < option.SkillCodes.Count; index++)
                {
                    string skill = option.SkillCodes[index];
                    SkillRequirement requirement = new(skill, questItem.SortOrder, index + 1, quest.SortOrder, quest.StableKey);
                    // Per skill, the requirement with the smallest item order, quest order, skill
                    // position and then quest key wins, and that quest is credited on candidates.
                    if (!item.Skills.TryGetValue(skill, out SkillRequirement? existing) || (questItem.SortOrder, quest.SortOrder, index + 1, quest.StableKey).CompareTo((existing.ItemSortOrder, existing.QuestSortOrder, existing.SkillSortOrder, existing.QuestStableKey)) < 0)
                        item.Skills[skill] = requirement;
                }
            }
        }
        // Final curriculum order, with the item key compared ordinally as the last tie-break.
        return combined.Values.OrderBy(x => x.ItemSortOrder).ThenBy(x => x.QuestSortOrder).ThenBy(x => x.StableKey, StringComparer.Ordinal).ToArray();
    }

    private async Task<Dictionary<(string Stable, string Skill), LearningItemProgress>> LoadProgressAsync(Guid profileId, IEnumerable<string> stableKeys, IEnumerable<string> skills, CancellationToken ct)
    {
        // One repository call per distinct skill covers all distinct item keys; results are keyed
        // by (item key, skill).
        LearningItemReference[] references = stableKeys.Distinct(StringComparer.Ordinal).Select(x => new LearningItemReference(x)).ToArray();
        Dictionary<(string, string), LearningItemProgress> result = [];
        foreach (string skill in skills.Distinct(StringComparer.Ordinal))
            foreach (LearningItemProgress row in await _progress.GetProgressAsync(profileId, references, skill, ct))
                result[(row.LearningItem.StableKey, skill)] = row;
        return result;
    }

    private async Task<QuestDefinition> GetQuestAndValidateOption(string questKey, string optionCode, CancellationToken ct)
    {
        if (questKey == RetainKnowledgeDefinition.StableKey)
        {
            ValidateRetainKnowledgeOption(optionCode);
            return RetainKnowledgeDefinition;
        }
        // A null lookup result becomes an ArgumentException, and ResolveOption then throws if the
        // option does not fit the stripped quest.
        QuestDefinition quest = WithoutSpeakingRequirements(await _quests.GetAsync(questKey, ct)
            ?? throw new ArgumentException("Unknown Quest stable key.", nameof(questKey)));
        ResolveOption(quest, optionCode);
        return quest;
    }

    private static QuestDefinition WithoutSpeakingRequirements(QuestDefinition quest)
    {
        // Removes "speaking" from every option, renames the combined reading-listening-speaking
        // code, strips " + Speaking" from display names, and drops options left with no skills.
        QuestOption[] options = quest.Options
            .Select(option => option with
            {
                Code = option.Code == "reading-listening-speaking" ? "reading-listening" : option.Code,
                DisplayName = option.DisplayName.Replace(" + Speaking", "", StringComparison.Ordinal),
                SkillCodes = option.SkillCodes.Where(skill => skill != "speaking").ToArray()
            })
            .Where(option => option.SkillCodes.Count > 0)
            .ToArray();
        // If the dropped options included the only default, the first remaining option is promoted
        // so a default still exists.
        if (options.Length > 0 && !options.Any(option => option.IsDefault))
            options[0] = options[0] with { IsDefault = true };
        return quest with { Options = options };
    }

    private static QuestOption ResolveOption(QuestDefinition quest, string optionCode)
    {
        // The legacy combined code is mapped first. "speaking-only" falls back to the default
        // option, since its own option may have been dropped. Any other unmatched code, or a quest
        // with no options, throws.
        string code = optionCode == "reading-listening-speaking" ? "reading-listening" : optionCode;
        return quest.Options.SingleOrDefault(option => option.Code == code) ??
               (optionCode == "speaking-only" ? quest.Options.FirstOrDefault(option => option.IsDefault) : null) ??
               throw new ArgumentException("The option does not belong to the Quest.", nameof(optionCode));
    }

    private static void ValidateRetainKnowledgeOption(string optionCode)
    {
        if (optionCode != "all-existing")
            throw new ArgumentException("The option does not belong to the Retain Knowledge Quest.", nameof(optionCode));
    }

    private static QuestPracticePacing ValidatePacing(QuestPracticePacing value)
    {
        if (value.GlobalWindowSize <= 0)
            throw new ArgumentOutOfRangeException(nameof(value), "Global window size must be positive.");
        // Only values from 1 to 100 inclusive are accepted.
        if (value.IntroductionMasteryPercent is < 1 or > 100)
            throw new ArgumentOutOfRangeException(nameof(value), "Introduction mastery percent must be between 1 and 100.");
        return value;
    }

    /// <summary>
    /// Progress holds the loaded rows plus any rows created in Additions.
    /// </summary>
    private sealed record Calculation(IReadOnlyList<CurriculumItem> Curriculum, Dictionary<(string Stable, string Skill), LearningItemProgress> Progress, IReadOnlyList<LearningItemProgress> Additions);

    /// <summary>
    /// Skills maps skill code to the winning requirement and is mutated in place while the
    /// curriculum is built.
    /// </summary>
    private sealed record CurriculumItem(string StableKey, int ItemSortOrder, int QuestSortOrder, Dictionary<string, SkillRequirement> Skills);

    private sealed record SkillRequirement(
        string SkillCode,
        int ItemSortOrder,
        int SkillSortOrder,
        int QuestSortOrder,
        string QuestStableKey);

    /// <summary>
    /// One per profile with a running background loop; RebuildRequested is read and written only
    /// under _maintenanceGate.
    /// </summary>
    private sealed class MaintenanceState
    {
        public Task? Task { get; set; }
        public bool RebuildRequested { get; set; }
    }
}
