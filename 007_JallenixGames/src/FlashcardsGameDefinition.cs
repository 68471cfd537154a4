/*
 * Fixed catalog entry for the Fast Flash game, allowed in both orientations and limited to the
 * reading and listening skills that FastFlashGameService accepts.
 */
using Jallenix.Interface.Games;
using Jallenix.Models.Games;

namespace Jallenix.Games;

public sealed class FlashcardsGameDefinition : IGameDefinition
{
    public string Code => "flashcards";
    public string DisplayName => "Jallenix Fast Flash";
    public string Description => "Practice Quest items with reading and listening prompts.";
    public string? TitleImageAssetKey => "gff.png";
    public string? BackgroundImageAssetKey => null;
    public GameOrientationMode SupportedOrientations
        => GameOrientationMode.Portrait | GameOrientationMode.Landscape;
    /// <summary>
    /// Lower values sort earlier in GameCatalog.
    /// </summary>
    public int SortOrder => 10;
    public IReadOnlyCollection<string> SupportedSkillCodes { get; } =
    [
        "reading",
        "listening"
    ];
}
