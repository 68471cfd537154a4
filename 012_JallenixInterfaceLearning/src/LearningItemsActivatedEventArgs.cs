/*
 * Event data carrying a learner profile id and item stable keys, stored as passed without
 * validation.
 */
namespace Jallenix.Interface.Learning;

public sealed class LearningItemsActivatedEventArgs(Guid learnerProfileId, IReadOnlyList<string> learningItemStableKeys) :
    EventArgs
{
    public Guid LearnerProfileId { get; } = learnerProfileId;

    public IReadOnlyList<string> LearningItemStableKeys { get; } = learningItemStableKeys;
}
