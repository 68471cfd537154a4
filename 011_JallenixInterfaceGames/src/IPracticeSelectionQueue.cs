namespace Jallenix.Interface.Games;

public interface IPracticeSelectionQueue
{
    /// <summary>
    /// Version lets callers notice that the queue has changed.
    /// </summary>
    long Version { get; }

    /// <summary>
    /// A null learner id applies the invalidation without naming one learner.
    /// </summary>
    void Invalidate(Guid? learnerProfileId = null);

    void Refresh(Guid learnerProfileId);

    /// <summary>
    /// The next queued candidates for a learner and skill, without taking them.
    /// </summary>
    IReadOnlyList<Models.Quests.PracticeCandidate> Peek(Guid learnerProfileId, string skillCode, string? questStableKey, int count);
}
