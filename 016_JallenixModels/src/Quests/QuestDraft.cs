/*
 * Immutable records that describe a quest draft with its items and options, plus records for
 * reporting validation issues and for pairing a resolved draft with its issues.
 */
namespace Jallenix.Models.Quests;

public sealed record QuestDraft(
    string Title,
    string Description,
    string TargetLanguageCode,
    string ExplanationLanguageCode,
    IReadOnlyList<QuestDraftItem> Items,
    IReadOnlyList<QuestDraftOption> Options);

/// <summary>
/// ExistingContentItemStableKey, CategoryCode and Notes default to null, so callers may leave them
/// out.
/// </summary>
public sealed record QuestDraftItem(
    string ItemTypeCode,
    string TargetText,
    string ExplanationText,
    string? PronunciationText,
    IReadOnlyList<string> SkillCodes,
    int SortOrder,
    string? ExistingContentItemStableKey = null,
    string? CategoryCode = null,
    string? Notes = null);

public sealed record QuestDraftOption(
    string Code,
    string DisplayName,
    IReadOnlyList<string> SkillCodes,
    bool IsDefault,
    int SortOrder);

public sealed record QuestDraftValidationIssue(
    string Code,
    string Message,
    QuestDraftValidationSeverity Severity,
    int? ItemSortOrder = null);

/// <summary>
/// IsValid is stored separately from Issues; nothing here derives it from the issues' severities.
/// </summary>
public sealed record QuestDraftValidationResult(
    bool IsValid,
    IReadOnlyList<QuestDraftValidationIssue> Issues);

public sealed record QuestDraftResolutionResult(
    QuestDraft Draft,
    IReadOnlyList<QuestDraftValidationIssue> Issues);
