namespace Jallenix.Models.Quests;

/// <summary>
/// Learner-scoped choice for a quest.
/// </summary>
public sealed record LearnerQuestSelection(
    Guid LearnerProfileId,
    string QuestStableKey,
    string SelectedOptionCode,
    bool IsActive);
