using Jallenix.Models.Quests;

namespace Jallenix.Models.Content;

/// <summary>
/// Record equality compares Items and Phrases by list reference.
/// </summary>
public sealed record ImportedQuestInput(
    string QuestStableKey,
    string ContentHash,
    string TargetLanguageCode,
    string ExplanationLanguageCode,
    string Title,
    IReadOnlyList<QuestItem> Items,
    IReadOnlyList<PhraseLearningItem> Phrases,
    DateOnly ImportedOn);
