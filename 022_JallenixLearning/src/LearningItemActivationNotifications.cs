using Jallenix.Interface.Learning;

namespace Jallenix.Learning;

/// <summary>
/// In-memory bus; register as singleton. Code that activates study items calls
/// <see cref="Publish"/> to notify subscribers.
/// </summary>
public sealed class LearningItemActivationNotifications
    : ILearningItemActivationNotifications, ILearningItemActivationPublisher
{
    public event EventHandler<LearningItemsActivatedEventArgs>? LearningItemsActivated;

    /// <summary>
    /// Handlers run synchronously on the caller's thread; one that throws skips later handlers and
    /// reaches the caller.
    /// </summary>
    public void Publish(Guid learnerProfileId, IReadOnlyList<string> learningItemStableKeys) =>
        LearningItemsActivated?.Invoke(this, new LearningItemsActivatedEventArgs(learnerProfileId, learningItemStableKeys));
}
