/*
 * Declares read access to quests: those available, one by stable key or null, and summaries of
 * quests containing a learning item.
 */
using Jallenix.Models.Quests;

namespace Jallenix.Interface.Data.Quests;

public interface IQuestRepository
{
    Task<IReadOnlyList<QuestDefinition>> GetAvailableAsync(
        CancellationToken cancellationToken);

    Task<QuestDefinition?> GetAsync(
        string questStableKey,
        CancellationToken cancellationToken);

    Task<IReadOnlyList<QuestSummary>> GetContainingItemAsync(
        string learningItemStableKey,
        CancellationToken cancellationToken);
}
