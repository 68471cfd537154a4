/*
 * Creates spell-it rounds, optionally limited by tile eligibility, and scores the tiles a learner
 * selected against the round.
 */
using Jallenix.Models.Games;

namespace Jallenix.Interface.Games;

public interface ISpellItGameService
{
    void ResetSession();

    Task<SpellItRound> CreateRoundAsync(
        Guid learnerProfileId,
        SpellItTileEligibility eligibility,
        CancellationToken cancellationToken);

    /// <summary>
    /// This overload passes SpellItTileEligibility.Any to the eligibility overload, which every
    /// implementer must supply.
    /// </summary>
    Task<SpellItRound> CreateRoundAsync(
        Guid learnerProfileId,
        CancellationToken cancellationToken)
        => CreateRoundAsync(learnerProfileId, SpellItTileEligibility.Any, cancellationToken);

    Task<SpellItRoundResult> CompleteRoundAsync(
        SpellItRound round,
        IReadOnlyList<string> selectedTiles,
        CancellationToken cancellationToken);
}
