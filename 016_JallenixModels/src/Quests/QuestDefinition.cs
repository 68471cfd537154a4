namespace Jallenix.Models.Quests;

/// <summary>
/// A French speaking quest atom.
/// </summary>
public sealed record QuestDefinition(
    string StableKey,
    string TargetLanguageCode,
    string Title,
    string? Description,
    int SortOrder,
    bool IsActive,
    IReadOnlyList<QuestItem> Items,
    IReadOnlyList<QuestOption> Options,
    bool IsFree = true);
