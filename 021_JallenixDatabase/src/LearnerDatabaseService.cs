using Jallenix.Common.Configuration;
using Jallenix.Interface.Database;
using Jallenix.Interface.Platform.Storage;
using Jallenix.Queries;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace Jallenix.Database;

/// <summary>
/// The learner database file under the app data folder, with foreign keys on. Initialization,
/// backup and restore share one gate, so none of them runs while another does.
/// </summary>
public sealed class LearnerDatabaseService(
    LearnerDatabaseProvisioner provisioner,
    LearnerConfig config,
    IApplicationStorage storage,
    ILogger<LearnerDatabaseService>? logger = null)
    : ILearnerDatabaseService, ILearnerDatabaseBackupService
{
    private const string NotABackupMessage = "The chosen file is not a valid learner backup.";

    private readonly SemaphoreSlim _gate = new(1, 1);
    private volatile bool _initialized;

    private string DatabasePath => Path.Combine(storage.AppDataDirectory, config.DatabaseFileName);

    /// <summary>
    /// Provisions the database once; a failed attempt leaves it to be tried again by the next call.
    /// </summary>
    public async Task InitializeAsync(CancellationToken cancellationToken)
    {
        if (_initialized) return;
        await _gate.WaitAsync(cancellationToken);
        try
        {
            await InitializeCoreAsync(cancellationToken);
        }
        finally
        {
            _gate.Release();
        }
    }

    public SqliteConnection CreateWritableConnection() => new(ConnectionString(DatabasePath, pooling: true));

    /// <summary>
    /// Writes a consistent snapshot with VACUUM INTO; the destination must be absent or empty.
    /// </summary>
    public async Task CreateBackupAsync(string destinationPath, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            await InitializeCoreAsync(cancellationToken);
            await using var connection = CreateWritableConnection();
            await connection.OpenAsync(cancellationToken);
            await using var command = connection.CreateCommand();
            command.CommandText = "VACUUM INTO @path;";
            command.Parameters.AddWithValue("@path", destinationPath);
            await command.ExecuteNonQueryAsync(cancellationToken);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Checks and migrates a copy of the file, then moves it into the database's place; the live
    /// database is untouched when the file is refused.
    /// </summary>
    public async Task RestoreAsync(string sourcePath, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken);
        var copyPath = DatabasePath + ".restore";
        try
        {
            Directory.CreateDirectory(storage.AppDataDirectory);
            File.Copy(sourcePath, copyPath, overwrite: true);
            await using (var copy = new SqliteConnection(ConnectionString(copyPath, pooling: false)))
            {
                await copy.OpenAsync(cancellationToken);
                try
                {
                    if (await PackagedDatabase.ScalarAsync(copy, Query.LearnerIntegrityCheck, cancellationToken) as string != "ok" ||
                        Convert.ToInt64(await PackagedDatabase.ScalarAsync(copy, Query.LearnerBackupRecognizedSchema, cancellationToken)) != 5 ||
                        Convert.ToInt64(await PackagedDatabase.ScalarAsync(copy, Query.LearnerForeignKeyViolationCount, cancellationToken)) != 0)
                        throw new InvalidDataException(NotABackupMessage);
                    await provisioner.ProvisionAsync(copy, cancellationToken);
                }
                catch (SqliteException exception)
                {
                    // A file that is not SQLite at all fails on its first query (SQLITE_NOTADB).
                    throw new InvalidDataException(NotABackupMessage, exception);
                }
            }

            // Pooled connections hold the old file open, so they are dropped before the move.
            SqliteConnection.ClearAllPools();
            File.Move(copyPath, DatabasePath, overwrite: true);
            foreach (var suffix in new[] { "-journal", "-wal", "-shm" })
                File.Delete(DatabasePath + suffix);
            _initialized = true;
            logger?.LogInformation("Learner database restored from a backup.");
        }
        finally
        {
            File.Delete(copyPath);
            _gate.Release();
        }
    }

    private async Task InitializeCoreAsync(CancellationToken cancellationToken)
    {
        if (_initialized) return;
        Directory.CreateDirectory(storage.AppDataDirectory);
        await using var connection = CreateWritableConnection();
        await connection.OpenAsync(cancellationToken);
        await provisioner.ProvisionAsync(connection, cancellationToken);
        _initialized = true;
    }

    private static string ConnectionString(string path, bool pooling) => new SqliteConnectionStringBuilder
    {
        DataSource = path,
        Mode = SqliteOpenMode.ReadWriteCreate,
        ForeignKeys = true,
        Pooling = pooling
    }.ToString();
}
