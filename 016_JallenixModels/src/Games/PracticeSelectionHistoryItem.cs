/*
 * Pairs a learning item key with a skill code as one past practice entry.
 */
namespace Jallenix.Models.Games;

public sealed record PracticeSelectionHistoryItem(
    string LearningItemStableKey,
    string SkillCode);
