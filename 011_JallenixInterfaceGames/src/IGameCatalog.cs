/*
 * Exposes the list of games a caller can offer.
 */
namespace Jallenix.Interface.Games;

public interface IGameCatalog
{
    IReadOnlyList<IGameDefinition> GetAvailableGames();
}
