using Microsoft.Data.Sqlite;

namespace Jallenix.Interface.Database;

public interface IQuestDatabaseService
{
    /// <summary>
    /// Installs the packaged quest database once; later calls return at once.
    /// </summary>
    Task InitializeAsync(CancellationToken cancellationToken);

    /// <summary>
    /// A new, unopened read-only connection; the caller opens and disposes it.
    /// </summary>
    SqliteConnection CreateReadOnlyConnection();
}
