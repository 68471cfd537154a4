/*
 * Builds a practice list for a learner, limited to the requested skill codes. When the only
 * requested skill is speaking or writing and a progress repository was supplied, candidates are
 * built here from the learner's active quests and stored progress. Otherwise they come from the
 * quest service. Quest candidates are spread round-robin across quests up to count, and up to
 * count retain-knowledge candidates are then appended.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Jallenix.Interface.Data.Learning;
using Jallenix.Interface.Games;
using Jallenix.Interface.Learning;
using Jallenix.Interface.Quests;
using Jallenix.Models.Learning;
using Jallenix.Models.Quests;

namespace Jallenix.Games;

public sealed class QuestPracticeProvider : IPracticeProvider
{
    private readonly IQuestService _questService;
    /// <summary>
    /// Optional; while null, every request goes through the quest service's own candidate list.
    /// </summary>
    private readonly ILearnerProgressRepository? _progress;

    public QuestPracticeProvider(IQuestService questService)
        : this(questService, null)
    {
    }

    public QuestPracticeProvider(IQuestService questService, ILearnerProgressRepository? progress)
    {
        _questService = questService;
        _progress = progress;
    }

    public async Task<IReadOnlyList<PracticeCandidate>> GetCandidatesAsync(Guid learnerProfileId, IReadOnlyCollection<string> supportedSkillCodes, int count, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(supportedSkillCodes);
        if (count <= 0) throw new ArgumentOutOfRangeException(nameof(count), "Candidate count must be positive.");
        // Rejects an empty set as well as any code that is blank or unknown to SkillCodes.
        if (supportedSkillCodes.Count == 0 || supportedSkillCodes.Any(code => string.IsNullOrWhiteSpace(code) || !SkillCodes.IsSupported(code))) throw new ArgumentException("Supported skill codes must be known and nonblank.", nameof(supportedSkillCodes));

        var supported = supportedSkillCodes.ToHashSet(StringComparer.Ordinal);
        // Only a single-skill request qualifies: {"writing"} gives "writing", while
        // {"writing","reading"} or {"reading"} give null.
        var passiveSkillCode = supported.Count == 1 ? supported.Single() switch { "speaking" => "speaking", "writing" => "writing", _ => null } : null;
        var candidates = passiveSkillCode is not null && _progress is not null
            ? await GetPassiveSkillCandidatesAsync(learnerProfileId, passiveSkillCode, cancellationToken)
            : await _questService.GetPracticeCandidatesAsync(learnerProfileId, null, cancellationToken);
        var supportedCandidates = candidates.Where(candidate => supported.Contains(candidate.SkillCode)).ToArray();
        // Retain-knowledge candidates are kept out of the interleaving so they cannot use up the
        // count meant for quest items.
        var queued = InterleaveByQuest(supportedCandidates.Where(candidate => candidate.QuestStableKey != "system:retain-knowledge"), count);
        // OrderBy on HasValue puts false before true, so never-practiced items come first and the
        // rest follow oldest date first; ordinal key and skill comparisons make ties repeatable.
        var retained = supportedCandidates.Where(candidate => candidate.QuestStableKey == "system:retain-knowledge").OrderBy(candidate => candidate.LastPracticedUtc.HasValue).ThenBy(candidate => candidate.LastPracticedUtc).ThenBy(candidate => candidate.LearningItemStableKey, StringComparer.Ordinal).ThenBy(candidate => candidate.SkillCode, StringComparer.Ordinal).Take(count);
        // Both parts are capped at count separately, so the list can hold up to twice count.
        var result = new List<PracticeCandidate>(); result.AddRange(queued); result.AddRange(retained); return result.AsReadOnly();
    }

    private async Task<IReadOnlyList<PracticeCandidate>> GetPassiveSkillCandidatesAsync(Guid learnerProfileId, string skillCode, CancellationToken ct)
    {
        var selections = await _questService.GetSelectionsAsync(learnerProfileId, ct);
        var activeKeys = selections.Where(selection => selection.IsActive && selection.QuestStableKey != "system:retain-knowledge").Select(selection => selection.QuestStableKey).ToHashSet(StringComparer.Ordinal);
        // Without an active quest the definitions lookup is skipped and no candidates are
        // produced.
        if (activeKeys.Count == 0) return Array.Empty<PracticeCandidate>();
        var definitions = await _questService.GetAvailableQuestsAsync(ct);
        var quests = definitions.Where(quest => activeKeys.Contains(quest.StableKey)).OrderBy(quest => quest.SortOrder).ThenBy(quest => quest.StableKey, StringComparer.Ordinal).ToArray();
        // Distinct keys mean an item shared by several quests is requested from the repository
        // once.
        var keys = quests.SelectMany(quest => quest.Items).Select(item => item.LearningItemStableKey).Distinct(StringComparer.Ordinal).Select(key => new LearningItemReference(key)).ToArray();
        // The caller takes this path only when _progress is set; with no item keys the repository
        // is not called.
        var progress = keys.Length == 0 ? [] : await _progress!.GetProgressAsync(learnerProfileId, keys, skillCode, ct);
        var progressByKey = progress.ToDictionary(row => row.LearningItem.StableKey, StringComparer.Ordinal);
        // Items with no progress row count as mastery 0 and never practiced. An item shared by two
        // quests gives one candidate per quest. Lowest mastery sorts first.
        return quests.SelectMany(quest => quest.Items.Select(item => { progressByKey.TryGetValue(item.LearningItemStableKey, out var p); return new PracticeCandidate(quest.StableKey, item.LearningItemStableKey, skillCode, p?.MasteryPercent ?? 0m, p?.LastPracticedUtc, item.SortOrder, quest.SortOrder, 0); })).OrderBy(candidate => candidate.CurrentMastery).ThenBy(candidate => candidate.LastPracticedUtc.HasValue).ThenBy(candidate => candidate.LastPracticedUtc).ThenBy(candidate => candidate.QuestItemSortOrder).ThenBy(candidate => candidate.QuestSortOrder).ThenBy(candidate => candidate.LearningItemStableKey, StringComparer.Ordinal).ToArray();
    }

    private static IReadOnlyList<PracticeCandidate> InterleaveByQuest(IEnumerable<PracticeCandidate> candidates, int count)
    {
        // GroupBy keeps quests in first-appearance order and each quest's candidates in their
        // incoming order.
        var queues = candidates.GroupBy(candidate => candidate.QuestStableKey, StringComparer.Ordinal).Select(group => new Queue<PracticeCandidate>(group)).ToArray();
        var output = new List<PracticeCandidate>(count);
        // With quests A(a1,a2,a3) and B(b1) and count 3, the rounds give a1, b1, then a2.
        while (output.Count < count)
        {
            var progressed = false;
            foreach (var queue in queues)
            {
                if (queue.Count == 0) continue;
                output.Add(queue.Dequeue()); progressed = true;
                if (output.Count == count) break;
            }

            // A round that finds every queue empty ends the loop, so the output can be shorter
            // than count.
            if (!progressed) break;
        }

        return output;
    }
}
