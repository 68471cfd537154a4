using System.Collections.ObjectModel;
using Jallenix.Interface.Quests;
using Jallenix.Models.Quests;
using Microsoft.Extensions.Logging;

namespace Jallenix.ViewModels.Dictionary;

/// <summary>
/// The quests that hold one dictionary entry. A failed load is logged and leaves the list empty,
/// so it never takes the entry itself off the screen.
/// </summary>
public sealed class DictionaryEntryQuestsViewModel(IQuestService questService, ILogger logger)
{
    public ObservableCollection<QuestSummary> Quests { get; } = [];

    public void Clear() => Quests.Clear();

    /// <summary>
    /// Replaces the list with the quests holding the item; cancellation is passed on.
    /// </summary>
    public async Task LoadAsync(string learningItemStableKey, CancellationToken cancellationToken)
    {
        Clear();
        try
        {
            foreach (var quest in await questService.GetQuestsContainingItemAsync(learningItemStableKey, cancellationToken))
                Quests.Add(quest);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            logger.LogError(exception, "Failed to load the quests holding {StableKey}", learningItemStableKey);
        }
    }
}
