/*
 * Declares marketplace queries: quest search under a filter, and the options available to build
 * that filter.
 */
using Jallenix.Models.Quests;

namespace Jallenix.Interface.Data.Quests;

public interface IMarketplaceRepository
{
    Task<IReadOnlyList<MarketplaceQuest>> SearchAsync(
        MarketplaceFilter filter,
        CancellationToken cancellationToken);

    Task<MarketplaceFilterOptions> GetFilterOptionsAsync(
        CancellationToken cancellationToken);
}
