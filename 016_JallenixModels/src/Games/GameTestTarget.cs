namespace Jallenix.Models.Games;

/// <summary>
/// One item a game must test; MasteryAwardMultiplier scales its correct award, from 0 to 1.
/// </summary>
public sealed record GameTestTarget(
    string LearningItemStableKey,
    string SkillCode,
    string QuestStableKey,
    decimal MasteryAwardMultiplier);
