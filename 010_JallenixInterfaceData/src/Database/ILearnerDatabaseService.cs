using Microsoft.Data.Sqlite;

namespace Jallenix.Interface.Database;

public interface ILearnerDatabaseService
{
    /// <summary>
    /// Brings the learner database to the current schema once; later calls return at once.
    /// </summary>
    Task InitializeAsync(CancellationToken cancellationToken);

    /// <summary>
    /// A new, unopened connection; the caller opens and disposes it.
    /// </summary>
    SqliteConnection CreateWritableConnection();
}
