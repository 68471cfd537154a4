namespace Jallenix.Models.Quests;

/// <summary>
/// User-selectable branch contract for a quest.
/// </summary>
public sealed record QuestOption(
    string Code,
    string DisplayName,
    int SortOrder,
    bool IsDefault,
    IReadOnlyList<string> SkillCodes);
