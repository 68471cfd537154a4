/*
 * Contract for an asynchronous, cancellable catalog refresh that can be forced and returns a bool.
 */
namespace Jallenix.Interface.Quests;

public interface IMarketplaceCatalogService
{
    Task<bool> RefreshAsync(bool force, CancellationToken cancellationToken);
}
