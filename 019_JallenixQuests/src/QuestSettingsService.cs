/*
 * Reads and changes a quest's settings by pairing the general quest repository with the user-quest
 * repository, where a quest counts as custom only when the user-quest lookup finds its key. Rename
 * and delete throw InvalidOperationException for non-custom quests before any change is made.
 */
using Jallenix.Interface;
using Jallenix.Interface.Data.Quests;
using Jallenix.Interface.Database;
using Jallenix.Interface.Platform;
using Jallenix.Interface.Quests;
using Jallenix.Models.Quests;

namespace Jallenix.Quests;

public sealed class QuestSettingsService(IQuestRepository quests, IUserQuestRepository userQuests) : IQuestSettingsService
{
    public async Task<QuestSettings?> GetAsync(string questStableKey, CancellationToken ct)
    {
        var quest = await quests.GetAsync(questStableKey, ct);
        if (quest is null) return null;
        var customQuest = await userQuests.GetUserAsync(questStableKey, ct);
        // The third value is true only when the user-quest lookup found the key, which lets
        // callers tell custom quests from built-in ones.
        return new(quest.StableKey, quest.Title, customQuest is not null);
    }

    public async Task RenameAsync(string questStableKey, string title, CancellationToken ct)
    {
        if (await userQuests.GetUserAsync(questStableKey, ct) is null)
        {
            throw new InvalidOperationException("Only custom Quests can be renamed.");
        }

        await userQuests.RenameAsync(questStableKey, title, ct);
    }

    public async Task DeleteAsync(
        Guid learnerProfileId,
        string questStableKey,
        bool removeLowMasteryProgress,
        CancellationToken ct)
    {
        if (await userQuests.GetUserAsync(questStableKey, ct) is null)
        {
            throw new InvalidOperationException("Only custom Quests can be deleted.");
        }

        // Collects the learning-item keys of every available quest except the one being deleted,
        // removing duplicates by ordinal comparison; an item shared with another quest therefore
        // still appears in this list.
        var allAvailableKeys = (await quests.GetAvailableAsync(ct))
            .Where(quest => quest.StableKey != questStableKey)
            .SelectMany(quest => quest.Items)
            .Select(item => item.LearningItemStableKey)
            .Distinct(StringComparer.Ordinal)
            .ToArray();

        // Passes 20 when removeLowMasteryProgress is set and null otherwise; how both values are
        // applied is left to the repository.
        await userQuests.DeleteAsync(
            learnerProfileId,
            questStableKey,
            removeLowMasteryProgress ? 20m : null,
            allAvailableKeys,
            ct);
    }
}
