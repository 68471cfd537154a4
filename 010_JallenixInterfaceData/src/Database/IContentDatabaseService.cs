using Microsoft.Data.Sqlite;

namespace Jallenix.Interface.Database;

public interface IContentDatabaseService
{
    /// <summary>
    /// Installs the packaged content once; later calls return at once.
    /// </summary>
    Task InitializeAsync(CancellationToken cancellationToken);

    /// <summary>
    /// A new, unopened read-only connection on which the tables of every content file resolve
    /// without a prefix; the caller opens and disposes it.
    /// </summary>
    SqliteConnection CreateReadOnlyLanguageContentConnection();
}
