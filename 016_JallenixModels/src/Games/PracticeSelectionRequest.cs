/*
 * Carries the inputs for picking practice items for one learner; the pool size defaults to 100 and
 * exclusions to null.
 */
namespace Jallenix.Models.Games;

public sealed record PracticeSelectionRequest(
    Guid LearnerProfileId,
    IReadOnlyCollection<string> SupportedSkillCodes,
    IReadOnlyList<PracticeSelectionHistoryItem> RecentHistory,
    int ItemCount,
    int CandidatePoolSize = 100,
    IReadOnlyCollection<string>? ExcludedLearningItemStableKeys = null);
