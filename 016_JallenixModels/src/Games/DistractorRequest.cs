namespace Jallenix.Models.Games;

/// <summary>
/// Count is the most distractors wanted; the target and the excluded keys are never returned.
/// </summary>
public sealed record DistractorRequest(
    Guid LearnerProfileId,
    string TargetItemStableKey,
    string SkillCode,
    int Count,
    IReadOnlyCollection<string> ExcludedStableKeys,
    string? QuestStableKey,
    DistractorEligibility Eligibility = default);
