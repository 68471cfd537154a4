using Jallenix.Models.Content;
using Jallenix.Models.Quests;

namespace Jallenix.Interface.Data.Quests;

public interface IUserQuestRepository
{
    Task UpsertAsync(
        QuestDefinition quest,
        CancellationToken cancellationToken);

    /// <summary>
    /// This overload also stores the user-made phrases along with the quest.
    /// </summary>
    Task UpsertAsync(
        QuestDefinition quest,
        IReadOnlyCollection<PhraseLearningItem> phrases,
        CancellationToken cancellationToken);

    /// <summary>
    /// Stores a quest built from subtitles as a user quest with its phrases; importing the same key
    /// again replaces it.
    /// </summary>
    Task CreateImportedQuestAsync(
        ImportedQuestInput input,
        CancellationToken cancellationToken);

    Task<QuestDefinition?> GetUserAsync(
        string questStableKey,
        CancellationToken cancellationToken);

    Task RenameAsync(
        string questStableKey,
        string title,
        CancellationToken cancellationToken);

    /// <summary>
    /// Progress below the mastery threshold is removed, except for items in the protected set; a
    /// null threshold is passed as-is.
    /// </summary>
    Task DeleteAsync(
        Guid learnerProfileId,
        string questStableKey,
        decimal? removeProgressBelowMastery,
        IReadOnlyCollection<string> protectedItemStableKeys,
        CancellationToken cancellationToken);
}
