/*
 * Contract exposing the SelectionChanged event, whose arguments carry the affected learner profile
 * id.
 */
namespace Jallenix.Interface.Quests;

public interface IQuestSelectionNotifications
{
    event EventHandler<QuestSelectionChangedEventArgs> SelectionChanged;
}
