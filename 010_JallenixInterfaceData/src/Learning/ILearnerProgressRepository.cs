/*
 * Declares storage of learner progress and confusions, scoped by profile id, item reference and
 * skill code. Single and batch progress reads, confusion reads, and a save that writes progress
 * together with its confusions must be implemented.
 */
using Jallenix.Models.Learning;

namespace Jallenix.Interface.Data.Learning;

public interface ILearnerProgressRepository
{
    Task<LearningItemProgress?> GetProgressAsync(
        Guid learnerProfileId,
        LearningItemReference item,
        string skillCode,
        CancellationToken cancellationToken);

    Task<IReadOnlyList<LearningItemProgress>> GetProgressAsync(
        Guid learnerProfileId,
        IReadOnlyCollection<LearningItemReference> items,
        string skillCode,
        CancellationToken cancellationToken);

    Task<IReadOnlyList<LearnerConfusion>> GetConfusionsAsync(
        Guid learnerProfileId,
        LearningItemReference expectedItem,
        string skillCode,
        CancellationToken cancellationToken);

    Task SaveCurrentStateAsync(
        LearningItemProgress progress,
        IReadOnlyCollection<LearnerConfusion> confusions,
        CancellationToken cancellationToken);

    /// <summary>
    /// Unless overridden, reports no progress for any profile.
    /// </summary>
    Task<IReadOnlyList<LearningItemProgress>> GetAllProgressAsync(
        Guid learnerProfileId,
        CancellationToken cancellationToken)
        => Task.FromResult<IReadOnlyList<LearningItemProgress>>([]);
    /// <summary>
    /// The default throws NotSupportedException, so clearing confusions works only on
    /// implementations that override this member.
    /// </summary>
    Task ClearConfusionsAsync(
        Guid learnerProfileId,
        CancellationToken cancellationToken)
        => throw new NotSupportedException(
            "This learner progress repository does not support clearing confusions.");

    /// <summary>
    /// The default completes at once without storing anything.
    /// </summary>
    Task EnsureProgressAsync(
        IReadOnlyCollection<LearningItemProgress> progress,
        CancellationToken cancellationToken)
        => Task.CompletedTask;
}
