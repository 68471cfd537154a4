using Jallenix.Interface.Quests;

namespace Jallenix.Quests;

/// <summary>
/// In-memory bus; register as singleton. Code that changes a learner's quest selection calls
/// <see cref="Publish"/> to notify subscribers.
/// </summary>
public sealed class QuestSelectionNotifications
    : IQuestSelectionNotifications, IQuestSelectionChangePublisher
{
    public event EventHandler<QuestSelectionChangedEventArgs>? SelectionChanged;

    /// <summary>
    /// Handlers run synchronously on the caller's thread; one that throws skips later handlers and
    /// reaches the caller.
    /// </summary>
    public void Publish(Guid learnerProfileId) =>
        SelectionChanged?.Invoke(this, new QuestSelectionChangedEventArgs(learnerProfileId));
}
