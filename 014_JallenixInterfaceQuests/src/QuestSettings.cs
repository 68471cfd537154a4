namespace Jallenix.Interface.Quests;

/// <summary>
/// Quest classification.
/// </summary>
/// <remarks>
/// <see cref="StableKey"/> is the durable identifier of the quest settings.
/// </remarks>
public sealed record QuestSettings(
    string StableKey,
    string Title,
    bool IsUserCreated);
