/*
 * Declares storage of a learner's quest selections. They are read per profile, with a switch to
 * return only active ones, and written by upsert.
 */
using Jallenix.Models.Learning;
using Jallenix.Models.Quests;

namespace Jallenix.Interface.Data.Quests;

public interface ILearnerQuestRepository
{
    Task<IReadOnlyList<LearnerQuestSelection>> GetAsync(
        Guid learnerProfileId,
        bool activeOnly,
        CancellationToken cancellationToken);

    Task UpsertAsync(
        LearnerQuestSelection selection,
        CancellationToken cancellationToken);

    /// <summary>
    /// The default discards the introductions and only upserts the selection.
    /// </summary>
    Task UpsertWithIntroductionsAsync(
        LearnerQuestSelection selection,
        IReadOnlyCollection<LearningItemProgress>? introductions,
        CancellationToken cancellationToken)
        => UpsertAsync(selection, cancellationToken);
}
