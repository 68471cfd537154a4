namespace Jallenix.Models.Games;

/// <summary>
/// Record equality compares Choices by list reference.
/// </summary>
public sealed record FastFlashRound(
    Guid LearnerProfileId,
    string TargetItemStableKey,
    string SkillCode,
    string PromptText,
    string? PronunciationText,
    IReadOnlyList<FastFlashChoice> Choices,
    int DurationSeconds,
    int CorrectOnlyAtSecondsRemaining,
    string ItemTypeCode,
    string QuestStableKey,
    decimal MasteryAwardMultiplier);
