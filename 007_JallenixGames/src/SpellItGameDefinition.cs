/*
 * Describes the Spell It game through fixed values: its code, display texts, title image, both
 * orientations, sort position 60 and the reading and listening skills it trains.
 */
using Jallenix.Interface.Games;
using Jallenix.Models.Games;

namespace Jallenix.Games;

public sealed class SpellItGameDefinition : IGameDefinition
{
    public string Code => "spell-it";
    public string DisplayName => "Spell It";
    public string Description => "Read or listen, then build the word from writing-system tiles.";
    public string TitleImageAssetKey => "spell_it.png";
    public string? BackgroundImageAssetKey => null;
    public GameOrientationMode SupportedOrientations => GameOrientationMode.Landscape | GameOrientationMode.Portrait;
    public int SortOrder => 60;
    public IReadOnlyCollection<string> SupportedSkillCodes { get; } = new[] { "reading", "listening" };
}
