/*
 * Describes the drill game to the game catalogue using fixed values: display text, a title image,
 * no background image, both orientations and sort position 40.
 */
using Jallenix.Interface.Games;
using Jallenix.Models.Games;

namespace Jallenix.Games;

public sealed class JallenixDrillGameDefinition : IGameDefinition
{
    public string Code => "jallenix-drill";
    public string DisplayName => "Jallenix Drill";
    public string Description => "Study five items through repeated Review, Fast Flash, and Match rounds.";
    public string TitleImageAssetKey => "jallenix_drill.png";
    public string? BackgroundImageAssetKey => null;
    public GameOrientationMode SupportedOrientations => GameOrientationMode.Both;
    public int SortOrder => 40;
    /// <summary>
    /// Built once per instance, so every read returns the same reading-and-listening collection.
    /// </summary>
    public IReadOnlyCollection<string> SupportedSkillCodes { get; } = ["reading", "listening"];
}
