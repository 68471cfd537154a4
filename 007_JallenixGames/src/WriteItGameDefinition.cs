/*
 * Describes the Write It tracing game through fixed values: its code, display texts, title image,
 * both orientations, sort position 70 and the single writing skill.
 */
using Jallenix.Interface.Games;
using Jallenix.Models.Games;

namespace Jallenix.Games;

public sealed class WriteItGameDefinition : IGameDefinition
{
    public string Code => "write-it";
    public string DisplayName => "Write It";
    public string Description => "Trace characters in the correct stroke order.";
    public string TitleImageAssetKey => "write_it.png";
    public string? BackgroundImageAssetKey => null;
    public GameOrientationMode SupportedOrientations => GameOrientationMode.Landscape | GameOrientationMode.Portrait;
    public int SortOrder => 70;
    public IReadOnlyCollection<string> SupportedSkillCodes { get; } = new[] { "writing" };
}
