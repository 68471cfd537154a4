using Jallenix.Interface.Data.Learning;
using Jallenix.Interface.Learning;
using Jallenix.Models.Learning;

namespace Jallenix.Learning;

/// <summary>
/// Turns one answer into the new running totals of that item's progress for that skill and of the
/// expected item's confusions, saved together; the committed handlers run after the save.
/// </summary>
public sealed class LearningService(
    ILearnerProgressRepository progress,
    IEnumerable<ILearningEvidenceCommittedHandler> evidenceHandlers,
    IEnumerable<ILearningResultCommittedHandler> resultHandlers,
    TimeProvider timeProvider) : ILearningService
{
    /// <summary>
    /// A wrong answer costs this much mastery whatever award the caller passes.
    /// </summary>
    private const decimal WrongAnswerPenalty = 5m;

    /// <summary>
    /// The save overwrites with running totals, so read-modify-write is serialized.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>
    /// A correct answer adds the award (mastery capped at 100); a wrong one subtracts the penalty
    /// (never below 0). A wrong pick counts as a confusion with the expected item, and the other
    /// presented items as successful discriminations of the confusions already recorded.
    /// </summary>
    public async Task RecordResultAsync(LearningEvidence evidence, CancellationToken cancellationToken)
    {
        var now = timeProvider.GetUtcNow();
        await _gate.WaitAsync(cancellationToken);
        try
        {
            var old = await progress.GetProgressAsync(
                    evidence.LearnerProfileId, evidence.ExpectedItem, evidence.SkillCode, cancellationToken)
                ?? new(evidence.LearnerProfileId, evidence.ExpectedItem, evidence.SkillCode, 0, 0, 0, null, null, null);
            var updated = evidence.IsCorrect
                ? old with
                {
                    MasteryPercent = Math.Clamp(old.MasteryPercent + evidence.CorrectMasteryAward, 0, 100),
                    CorrectCount = old.CorrectCount + 1,
                    LastPracticedUtc = now,
                    LastCorrectUtc = now
                }
                : old with
                {
                    MasteryPercent = Math.Max(0, old.MasteryPercent - WrongAnswerPenalty),
                    IncorrectCount = old.IncorrectCount + 1,
                    LastPracticedUtc = now,
                    LastIncorrectUtc = now
                };
            await progress.SaveCurrentStateAsync(
                updated, await UpdateConfusionsAsync(evidence, now, cancellationToken), cancellationToken);
        }
        finally
        {
            _gate.Release();
        }

        // The data is committed, so the handlers are not cancelled with the caller.
        foreach (var handler in evidenceHandlers)
            await handler.OnLearningEvidenceCommittedAsync(evidence, CancellationToken.None);
        foreach (var handler in resultHandlers)
            await handler.OnLearningResultCommittedAsync(evidence.LearnerProfileId, CancellationToken.None);
    }

    private async Task<IReadOnlyCollection<LearnerConfusion>> UpdateConfusionsAsync(
        LearningEvidence evidence, DateTimeOffset now, CancellationToken cancellationToken)
    {
        var expected = evidence.ExpectedItem;
        var selected = !evidence.IsCorrect && evidence.SelectedItem != expected ? evidence.SelectedItem : null;
        var others = evidence.PresentedAlternatives.Where(item => item != expected && item != selected).ToHashSet();
        if (selected is null && others.Count == 0) return [];

        var existing = await progress.GetConfusionsAsync(
            evidence.LearnerProfileId, expected, evidence.SkillCode, cancellationToken);
        var updates = existing.Where(c => others.Contains(c.ConfusedWithItem))
            .Select(c => Count(c, 0, 1, now)).ToList();
        if (selected is not null)
            updates.Add(Count(
                existing.FirstOrDefault(c => c.ConfusedWithItem == selected)
                    ?? new(evidence.LearnerProfileId, expected, selected, evidence.SkillCode, 0, 0, 0, now),
                1, 0, now));
        return updates;
    }

    /// <summary>
    /// The percent is the share of confusions among all the times the pair was told apart or not.
    /// </summary>
    private static LearnerConfusion Count(LearnerConfusion confusion, long confused, long discriminated, DateTimeOffset now)
    {
        var confusions = confusion.ConfusionCount + confused;
        var discriminations = confusion.SuccessfulDiscriminationCount + discriminated;
        return confusion with
        {
            ConfusionCount = confusions,
            SuccessfulDiscriminationCount = discriminations,
            ConfusionPercent = (int)Math.Round(100m * confusions / (confusions + discriminations)),
            LastUpdatedUtc = now
        };
    }
}
