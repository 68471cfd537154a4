using Jallenix.Interface.Games;
using Jallenix.Models.Games;

namespace Jallenix.Games;

/// <summary>
/// Catalog entry for the speaking practice game.
/// </summary>
public sealed class JallenixTalkGameDefinition : IGameDefinition
{
    /// <summary>
    /// Stable key for the speaking practice game.
    /// </summary>
    public string Code => "jallenix-talk";

    /// <summary>
    /// Shown name for the speaking game in the game list.
    /// </summary>
    public string DisplayName => "Jallenix Talk";

    public string Description => "Practice Japanese speaking with recognition, timing, and pitch feedback.";

    public string TitleImageAssetKey => "jallenix_talk.png";

    public string? BackgroundImageAssetKey => null;

    public GameOrientationMode SupportedOrientations => GameOrientationMode.Both;

    /// <summary>Speaking is currently the only application-facing skill this game understands.</summary>
    public IReadOnlyCollection<string> SupportedSkillCodes { get; } = new[] { "speaking" };

    /// <summary>
    /// Sorts after the review game, which uses 20.
    /// </summary>
    public int SortOrder => 50;
}
