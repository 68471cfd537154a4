namespace Jallenix.Interface.Games;

public interface ISpeakingGameService
{
    /// <summary>
    /// Records a correct spoken answer for the item given by its stable key.
    /// </summary>
    Task RecordCorrectAsync(Guid learnerProfileId, string learningItemStableKey, CancellationToken cancellationToken);
}
