/*
 * Chooses practice candidates for a selection request, optionally limited by an eligibility rule.
 */
namespace Jallenix.Interface.Games;

public interface IPracticeItemSelector
{
    Task<IReadOnlyList<Models.Quests.PracticeCandidate>> SelectAsync(
        Models.Games.PracticeSelectionRequest request,
        CancellationToken cancellationToken);

    /// <summary>
    /// The default throws NotSupportedException, so callers that pass eligibility need a selector
    /// that overrides this.
    /// </summary>
    Task<IReadOnlyList<Models.Quests.PracticeCandidate>> SelectAsync(
        Models.Games.PracticeSelectionRequest request,
        IPracticeCandidateEligibility eligibility,
        CancellationToken cancellationToken)
        => throw new NotSupportedException("This selector does not support candidate eligibility constraints.");
}
