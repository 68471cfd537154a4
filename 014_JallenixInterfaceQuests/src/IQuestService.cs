/*
 * Contract for reading quest definitions, per-learner selections and progress, and for changing
 * which quest options a learner has active; every call is asynchronous and takes a cancellation
 * token.
 */
using Jallenix.Models.Quests;

namespace Jallenix.Interface.Quests;

public interface IQuestService
{
    Task<IReadOnlyList<QuestDefinition>> GetAvailableQuestsAsync(CancellationToken cancellationToken);

    Task<IReadOnlyList<QuestSummary>> GetQuestsContainingItemAsync(
        string learningItemStableKey,
        CancellationToken cancellationToken);

    Task<IReadOnlyList<LearnerQuestSelection>> GetSelectionsAsync(
        Guid learnerProfileId,
        CancellationToken cancellationToken);

    Task<bool> HasActiveQuestsAsync(Guid learnerProfileId, CancellationToken cancellationToken);

    /// <summary>
    /// A selection is addressed by learner profile, quest stable key and option code, and isActive
    /// carries the state wanted for that option.
    /// </summary>
    Task SetSelectionAsync(
        Guid learnerProfileId,
        string questStableKey,
        string optionCode,
        bool isActive,
        CancellationToken cancellationToken);

    Task<QuestProgress?> GetProgressAsync(
        Guid learnerProfileId,
        string questStableKey,
        CancellationToken cancellationToken);

    Task<IReadOnlyList<PracticeCandidate>> GetPracticeCandidatesAsync(
        Guid learnerProfileId,
        IReadOnlyCollection<string> questStableKeys,
        CancellationToken cancellationToken);

    /// <summary>
    /// This default body does no work and returns a result built from an empty string array, so
    /// implementers that don't override it report no entries.
    /// </summary>
    Task<EnsurePracticeWindowResult> EnsurePracticeWindowAsync(
        Guid learnerProfileId,
        CancellationToken cancellationToken) =>
        Task.FromResult(new EnsurePracticeWindowResult(Array.Empty<string>()));
}
