using Jallenix.Models.Quests;
using Microsoft.Data.Sqlite;

namespace Jallenix.Interface.Database;

public interface IMarketplaceDatabaseService
{
    /// <summary>
    /// False until a catalog snapshot has been installed.
    /// </summary>
    bool HasCatalog { get; }

    /// <summary>
    /// A new, unopened read-only connection to the installed catalog.
    /// </summary>
    SqliteConnection CreateReadOnlyConnection();

    /// <summary>
    /// The installed catalog's revision, or null when there is none.
    /// </summary>
    Task<long?> GetRevisionAsync(CancellationToken cancellationToken);

    /// <summary>
    /// A new file path beside the catalog where a download can be staged.
    /// </summary>
    string CreateStagingPath();

    /// <summary>
    /// Checks the staged snapshot against the manifest and puts it in the catalog's place; throws
    /// InvalidDataException when a check fails.
    /// </summary>
    Task InstallAsync(string stagedPath, CatalogManifest manifest, CancellationToken cancellationToken);
}
