/*
 * Immutable records report a quest's progress as per-option unlock counts and per-skill mastery
 * counts, each exposing a ratio.
 */
#nullable enable

using System.Collections.Generic;

namespace Jallenix.Models.Quests;

public sealed record QuestProgress(
    string QuestStableKey,
    IReadOnlyList<QuestOptionProgress> Options,
    IReadOnlyList<QuestSkillProgress> Skills);

public sealed record QuestOptionProgress(
    string OptionCode,
    int UnlockedItems,
    int TotalItems)
{
    /// <summary>
    /// A zero total yields 0 instead of dividing by zero; 3 unlocked of 4 gives 0.75.
    /// </summary>
    public decimal UnlockedRatio => TotalItems == 0 ? 0m : (decimal)UnlockedItems / TotalItems;
}

public sealed record QuestSkillProgress(
    string SkillCode,
    int MasteredItems,
    int TotalItems)
{
    /// <summary>
    /// Same zero-total guard: 2 mastered of 8 gives 0.25.
    /// </summary>
    public decimal MasteredRatio => TotalItems == 0 ? 0m : (decimal)MasteredItems / TotalItems;
}
