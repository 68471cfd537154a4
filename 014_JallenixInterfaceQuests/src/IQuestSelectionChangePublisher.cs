/*
 * Contract for announcing a quest selection change for one learner profile id.
 */
namespace Jallenix.Interface.Quests;

public interface IQuestSelectionChangePublisher
{
    void Publish(Guid learnerProfileId);
}
