namespace Jallenix.Models.Quests;

/// <summary>
/// Shared English item contract that observed French text maps onto.
/// </summary>
public sealed record QuestItem(
    string LearningItemStableKey,
    int SortOrder,
    string? ObservedText = null,
    string? ObservedPronunciation = null,
    string? ContextualMeaning = null);
