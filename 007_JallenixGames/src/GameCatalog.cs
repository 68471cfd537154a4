/*
 * Holds a fixed, ordered list of game definitions. The constructor checks each definition, rejects
 * duplicate codes and sorts the list once, so GetAvailableGames returns that same array on every
 * call.
 */
using Jallenix.Interface.Games;
using Jallenix.Interface.Learning;
using Jallenix.Models.Games;

namespace Jallenix.Games;

public sealed class GameCatalog : IGameCatalog
{
    private readonly IReadOnlyList<IGameDefinition> _games;

    public GameCatalog(IEnumerable<IGameDefinition> definitions)
    {
        ArgumentNullException.ThrowIfNull(definitions);
        // Reads the sequence once so that validation, the duplicate check and sorting all see the
        // same definitions.
        var games = definitions.ToArray();
        foreach (var game in games)
        {
            ArgumentNullException.ThrowIfNull(game);
            Validate(game);
        }

        // Codes compare case-sensitively, so 'flashcards' and 'Flashcards' would both be accepted;
        // only the first duplicated code found is reported.
        var duplicate = games.GroupBy(game => game.Code, StringComparer.Ordinal)
            .FirstOrDefault(group => group.Count() > 1)?.Key;
        if (duplicate is not null)
        {
            throw new InvalidOperationException($"Game code '{duplicate}' is registered more than once.");
        }

        // Sorts by SortOrder and breaks equal orders by code, so the list order does not depend on
        // registration order.
        _games = games.OrderBy(game => game.SortOrder)
            .ThenBy(game => game.Code, StringComparer.Ordinal)
            .ToArray();
    }

    public IReadOnlyList<IGameDefinition> GetAvailableGames() => _games;

    private static void Validate(IGameDefinition game)
    {
        if (string.IsNullOrWhiteSpace(game.Code))
        {
            throw new ArgumentException("Game code must not be blank.", nameof(game));
        }

        if (string.IsNullOrWhiteSpace(game.DisplayName))
        {
            throw new ArgumentException("Game display name must not be blank.", nameof(game));
        }

        // Asset keys are optional: null is allowed, but an empty or whitespace key is not.
        if (game.TitleImageAssetKey is not null
            && string.IsNullOrWhiteSpace(game.TitleImageAssetKey))
        {
            throw new ArgumentException(
                "A title image asset key must not be blank when supplied.",
                nameof(game));
        }

        if (game.BackgroundImageAssetKey is not null
            && string.IsNullOrWhiteSpace(game.BackgroundImageAssetKey))
        {
            throw new ArgumentException(
                "A background image asset key must not be blank when supplied.",
                nameof(game));
        }

        // Orientation must be a nonempty mix of Portrait and Landscape only; any other flag bit is
        // rejected.
        if (game.SupportedOrientations == GameOrientationMode.None
            || (game.SupportedOrientations
                & ~(GameOrientationMode.Portrait | GameOrientationMode.Landscape)) != 0)
        {
            throw new ArgumentException(
                "A game must support portrait, landscape, or both.",
                nameof(game));
        }

        // Needs at least one skill code, each nonblank and recognized by SkillCodes.IsSupported.
        if (game.SupportedSkillCodes.Count == 0
            || game.SupportedSkillCodes.Any(code => string.IsNullOrWhiteSpace(code)
                || !SkillCodes.IsSupported(code)))
        {
            throw new ArgumentException(
                "A game must declare only supported, nonblank skill codes.",
                nameof(game));
        }
    }
}
