using Jallenix.Interface.Games;
using Jallenix.Models.Games;

namespace Jallenix.Games;

/// <summary>
/// Catalogue entry for the match game; its Code and skill codes should stay consistent with the
/// skills JallenixMatchGameService accepts.
/// </summary>
public sealed class JallenixMatchGameDefinition : IGameDefinition
{
    public string Code => "jallenix-match";
    public string DisplayName => "Jallenix Match";
    public string Description => "Match five reading or listening items with their answers.";
    public string TitleImageAssetKey => "jallenix_match.png";
    public string? BackgroundImageAssetKey => null;
    public GameOrientationMode SupportedOrientations => GameOrientationMode.Both;
    public int SortOrder => 30;
    public IReadOnlyCollection<string> SupportedSkillCodes { get; } = ["reading", "listening"];
}
