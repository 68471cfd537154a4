/*
 * Contract for reading, renaming and deleting a quest's settings by its stable key.
 */
using Jallenix.Models.Quests;

namespace Jallenix.Interface.Quests;

public interface IQuestSettingsService
{
    Task<QuestSettings> GetAsync(string questStableKey, CancellationToken cancellationToken);

    Task RenameAsync(string questStableKey, string title, CancellationToken cancellationToken);

    /// <summary>
    /// Deletion also takes a learner profile id and a flag that chooses whether low-mastery
    /// progress is removed.
    /// </summary>
    Task DeleteAsync(
        Guid learnerProfileId,
        string questStableKey,
        bool removeLowMasteryProgress,
        CancellationToken cancellationToken);
}
