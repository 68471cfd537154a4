using Jallenix.Models.Quests;

namespace Jallenix.Interface.Games;

public interface IPracticeCandidateEligibility
{
    /// <summary>
    /// Keeps, in their order, the candidates a game can play.
    /// </summary>
    Task<IReadOnlyList<PracticeCandidate>> GetEligibleAsync(
        Guid learnerProfileId,
        IReadOnlyList<PracticeCandidate> candidates,
        CancellationToken cancellationToken);
}
