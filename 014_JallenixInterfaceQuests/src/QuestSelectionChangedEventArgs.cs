/*
 * Event data carrying one learner profile id, fixed at construction.
 */
namespace Jallenix.Interface.Quests;

public sealed class QuestSelectionChangedEventArgs : EventArgs
{
    public QuestSelectionChangedEventArgs(Guid learnerProfileId)
    {
        LearnerProfileId = learnerProfileId;
    }

    public Guid LearnerProfileId { get; }
}
