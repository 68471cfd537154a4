/*
 * Synchronous contract for publishing a learner id with a list of item stable keys.
 */
namespace Jallenix.Interface.Learning;

public interface ILearningItemActivationPublisher
{
    void Publish(Guid learnerProfileId, IReadOnlyList<string> learningItemStableKeys);
}
