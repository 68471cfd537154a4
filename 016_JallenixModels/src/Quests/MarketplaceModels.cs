using Jallenix.Models.Content;

namespace Jallenix.Models.Quests;

/// <summary>
/// Filters and pagination for the quest marketplace catalog.
/// </summary>
public sealed record MarketplaceFilter(
    string? Text = null,
    string? TargetLanguageCode = null,
    string? MetadataLanguageCode = null,
    string? DifficultyScheme = null,
    string? DifficultyCode = null,
    string? Tag = null,
    bool? IsFree = null,
    int Limit = 50,
    int Offset = 0);

/// <summary>A global difficulty axis and one of its values.</summary>
public sealed record MarketplaceDifficulty(string Scheme, string Code);

/// <summary>Distinct facet values used by filtered catalog pages.</summary>
public sealed record MarketplaceFilterOptions(
    IReadOnlyList<string> Languages,
    IReadOnlyList<MarketplaceDifficulty> Difficulties,
    IReadOnlyList<string> Tags);

/// <summary>
/// Public package payload of a marketplace quest.
/// </summary>
public sealed record MarketplaceQuestPackage(
    int SchemaVersion,
    Guid QuestId,
    int QuestVersion,
    QuestDefinition Quest,
    IReadOnlyList<PhraseLearningItem> Phrases,
    IReadOnlyList<string> RequiredContentItemStableKeys,
    IReadOnlyList<MarketplaceQuestSection> Sections,
    IReadOnlyList<string> StudyNotes);

/// <summary>Section preview of a marketplace quest.</summary>
public sealed record MarketplaceQuestSection(
    string Code,
    string Title,
    int FirstItemSortOrder,
    int ItemCount);
