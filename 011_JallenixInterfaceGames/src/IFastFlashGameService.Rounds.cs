using Jallenix.Models.Games;

namespace Jallenix.Interface.Games;

public partial interface IFastFlashGameService
{
    /// <summary>
    /// Returns null when nothing can be played.
    /// </summary>
    Task<FastFlashRound?> CreateRoundAsync(
        Guid learnerProfileId,
        IReadOnlyCollection<string> skillCodes,
        CancellationToken cancellationToken);

    /// <summary>
    /// The choices still shown after elapsed time; wrong ones drop out in EliminationOrder.
    /// </summary>
    IReadOnlyList<FastFlashChoice> GetVisibleChoices(FastFlashRound round, TimeSpan elapsed);

    /// <summary>
    /// A null key means the round timed out and counts as wrong.
    /// </summary>
    Task<FastFlashRoundResult> CompleteRoundAsync(
        FastFlashRound round,
        string? selectedItemStableKey,
        TimeSpan elapsed,
        CancellationToken cancellationToken);
}
