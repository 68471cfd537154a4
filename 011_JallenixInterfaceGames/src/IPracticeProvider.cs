using Jallenix.Models.Quests;

namespace Jallenix.Interface.Games;

public interface IPracticeProvider
{
    /// <summary>
    /// Returns up to count practice candidates of the learner for the given skills.
    /// </summary>
    Task<IReadOnlyList<PracticeCandidate>> GetCandidatesAsync(
        Guid learnerProfileId,
        IReadOnlyCollection<string> supportedSkillCodes,
        int count,
        CancellationToken cancellationToken);
}
