namespace Jallenix.Models.Quests;

/// <summary>
/// Result of importing a quest draft.
/// </summary>
public sealed record QuestDraftImportResult(
    bool IsSuccess,
    string? QuestStableKey,
    IReadOnlyList<QuestDraftValidationIssue> Issues);
