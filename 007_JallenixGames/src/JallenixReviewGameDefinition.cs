using Jallenix.Interface.Games;
using Jallenix.Models.Games;

namespace Jallenix.Games;

/// <summary>
/// Catalog entry for the shared reading and listening review game.
/// </summary>
public sealed class JallenixReviewGameDefinition : IGameDefinition
{
    /// <summary>
    /// Stable key for Jallenix Review.
    /// </summary>
    /// <remarks>
    /// This identifies the shared reading/listening multiple-choice game.
    /// </remarks>
    public string Code => "jallenix-review";

    /// <summary>
    /// Shown name for the review game in the game list.
    /// </summary>
    public string DisplayName => "Jallenix Review";

    public string Description => "Untimed adaptive recall with focused study after mistakes.";

    public string TitleImageAssetKey => "jallenix_review.png";

    public string? BackgroundImageAssetKey => null;

    public GameOrientationMode SupportedOrientations => GameOrientationMode.Both;

    /// <summary>
    /// Reading and Listening practice skills supported by the reusable review game.
    /// </summary>
    public IReadOnlyCollection<string> SupportedSkillCodes { get; } = new[] { "reading", "listening" };

    /// <summary>
    /// Lower values sort earlier; review (20) comes before talk (50).
    /// </summary>
    public int SortOrder => 20;
}
