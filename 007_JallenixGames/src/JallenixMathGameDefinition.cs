/*
 * Describes the math game to the game catalogue using fixed values: display text, a title image,
 * no background image, both orientations and sort position 35.
 */
using Jallenix.Interface.Games;
using Jallenix.Models.Games;

namespace Jallenix.Games;

public sealed class JallenixMathGameDefinition : IGameDefinition
{
    public string Code => "jallenix-math";
    public string DisplayName => "Jallenix Math";
    public string Description => "Learn numbers from 0 to 20 with simple addition and subtraction.";
    public string TitleImageAssetKey => "jallenix_math.png";
    public string? BackgroundImageAssetKey => null;
    public GameOrientationMode SupportedOrientations => GameOrientationMode.Both;
    public int SortOrder => 35;
    /// <summary>
    /// Only reading is listed here, unlike the drill and match entries, which also list listening.
    /// </summary>
    public IReadOnlyCollection<string> SupportedSkillCodes { get; } = ["reading"];
}
