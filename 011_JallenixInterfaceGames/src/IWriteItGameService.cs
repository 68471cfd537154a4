namespace Jallenix.Interface.Games;

public interface IWriteItGameService
{
    /// <summary>
    /// No default body, so every implementer must supply a reset.
    /// </summary>
    void ResetSession();

    /// <summary>
    /// Returns null when no writing item has strokes.
    /// </summary>
    Task<Models.Games.WriteItRound?> CreateRoundAsync(Guid learnerProfileId, CancellationToken cancellationToken);
}
