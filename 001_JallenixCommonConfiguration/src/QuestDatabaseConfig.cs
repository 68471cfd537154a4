/*
 * Names the packaged asset and the installed file for the quest database; both default to the same
 * name.
 */
namespace Jallenix.Common.Configuration;

public sealed class QuestDatabaseConfig
{
    public string PackagedAssetName { get; init; } = "JallenixQuest.Quests.db";
    public string InstalledFileName { get; init; } = "JallenixQuest.Quests.db";
}
