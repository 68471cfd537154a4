namespace Jallenix.Interface.Games;

public interface ISpeakingGameService
{
    /// <summary>
    /// Returns null when nothing can be spoken; the caller keeps the history.
    /// </summary>
    Task<Models.Games.SpeakingGameItem?> SelectItemAsync(
        Guid learnerProfileId,
        IReadOnlyList<Models.Games.PracticeSelectionHistoryItem> recentHistory,
        CancellationToken cancellationToken);

    /// <summary>
    /// Records a correct spoken answer for the item given by its stable key.
    /// </summary>
    Task RecordCorrectAsync(Guid learnerProfileId, string learningItemStableKey, CancellationToken cancellationToken);
}
