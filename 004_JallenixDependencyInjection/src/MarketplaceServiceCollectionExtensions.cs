/*
 * Checks the Function base URI and then registers marketplace storage, the repository, the shop
 * view model and a catalog service whose HttpClient is built from that URI. TimeProvider is added
 * only if none is present. The catalog factory resolves TimeProvider and the database service the
 * first time the catalog is requested.
 */
using Jallenix.Data.Quests;
using Jallenix.Database;
using Jallenix.Interface.Data.Quests;
using Jallenix.Interface.Database;
using Jallenix.Interface.Quests;
using Jallenix.Quests;
using Jallenix.ViewModels.Quests;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Jallenix.DependencyInjection;

/// <summary>
/// Registers marketplace services.
/// </summary>
public static class MarketplaceServiceCollectionExtensions
{
    /// <summary>
    /// Adds the HTTPS Function catalog, marketplace storage and shop presentation services.
    /// </summary>
    public static IServiceCollection AddJallenixMarketplace(this IServiceCollection services, Uri functionBaseUri)
    {
        // A trailing slash matters because relative request paths resolve against BaseAddress, and
        // without it they would replace its last segment; a query or fragment is rejected
        // outright.
        if (functionBaseUri.Scheme != Uri.UriSchemeHttps ||
            !functionBaseUri.AbsolutePath.EndsWith('/') ||
            !string.IsNullOrEmpty(functionBaseUri.Query) ||
            !string.IsNullOrEmpty(functionBaseUri.Fragment))
            throw new ArgumentException("Expected an HTTPS Function base URI ending in '/'.", nameof(functionBaseUri));

        // TryAdd keeps any TimeProvider already registered, such as the one AddJallenix adds.
        services.TryAddSingleton(TimeProvider.System);
        services.AddSingleton<IMarketplaceDatabaseService, MarketplaceDatabaseService>();
        services.AddSingleton<IMarketplaceRepository, SqliteMarketplaceRepository>();
        services.AddTransient<ShopViewModel>();
        services.AddSingleton<IMarketplaceCatalogService>(provider =>
        {
            // Redirects are not followed, so 3xx responses reach MarketplaceCatalogService
            // unchanged.
            var handler = new HttpClientHandler { AllowAutoRedirect = false };
            return new MarketplaceCatalogService(
                new HttpClient(handler)
                {
                    BaseAddress = functionBaseUri,
                    Timeout = TimeSpan.FromMinutes(2),
                },
                provider.GetRequiredService<IMarketplaceDatabaseService>(),
                provider.GetRequiredService<TimeProvider>());
        });
        return services;
    }
}
