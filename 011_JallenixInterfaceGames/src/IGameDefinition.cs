/*
 * Describes one game's identity, display text, images, orientations and skills for listing it.
 */
using Jallenix.Models.Games;

namespace Jallenix.Interface.Games;

public interface IGameDefinition
{
    string Code { get; }

    string DisplayName { get; }

    string Description { get; }

    /// <summary>
    /// May be null, so callers must handle a game with no title image.
    /// </summary>
    string? TitleImageAssetKey { get; }

    string? BackgroundImageAssetKey { get; }

    GameOrientationMode SupportedOrientations { get; }

    IReadOnlyCollection<string> SupportedSkillCodes { get; }

    int SortOrder { get; }
}
