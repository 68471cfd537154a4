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
}
