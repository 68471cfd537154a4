/*
 * Immutable record holding a quest's stable key, title and description.
 */
#nullable enable

namespace Jallenix.Models.Quests;

public sealed record QuestSummary(
    string StableKey,
    string Title,
    string Description);
