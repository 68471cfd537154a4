using Jallenix.Interface.Database;
using Jallenix.Interface.Platform.Storage;
using Jallenix.Models.Quests;
using Jallenix.Queries;
using Microsoft.Data.Sqlite;

namespace Jallenix.Database;

/// <summary>
/// The downloaded marketplace catalog: one SQLite file under the app data folder, opened read-only
/// and replaced whole by each snapshot that passes the checks.
/// </summary>
public sealed class MarketplaceDatabaseService(IApplicationStorage storage) : IMarketplaceDatabaseService
{
    private const string FileName = "JallenixQuest.Marketplace.db";

    private string DatabasePath => Path.Combine(storage.AppDataDirectory, FileName);

    public bool HasCatalog => File.Exists(DatabasePath);

    public SqliteConnection CreateReadOnlyConnection() =>
        new(new SqliteConnectionStringBuilder { DataSource = DatabasePath, Mode = SqliteOpenMode.ReadOnly }.ToString());

    public async Task<long?> GetRevisionAsync(CancellationToken cancellationToken)
    {
        if (!HasCatalog) return null;
        await using var connection = CreateReadOnlyConnection();
        await connection.OpenAsync(cancellationToken);
        return await PackagedDatabase.ScalarAsync(connection, Query.Marketplace.Revision, cancellationToken) as long?;
    }

    public string CreateStagingPath() =>
        Path.Combine(Directory.CreateDirectory(storage.AppDataDirectory).FullName, $"{FileName}.{Guid.NewGuid():N}.download");

    /// <summary>
    /// Refuses the snapshot unless its user_version is the manifest's schema version, the integrity
    /// check says ok, no foreign key is broken, the shape query prepares and its revision is the
    /// manifest's; then moves it over the catalog. The staged file is left to the caller.
    /// </summary>
    public async Task InstallAsync(string stagedPath, CatalogManifest manifest, CancellationToken cancellationToken)
    {
        // Unpooled, so no handle on the staged file outlives the checks.
        await using (var connection = new SqliteConnection(PackagedDatabase.ReadOnly(stagedPath)))
        {
            try
            {
                await connection.OpenAsync(cancellationToken);
                Check(await PackagedDatabase.ScalarAsync(connection, Query.Marketplace.SchemaVersion, cancellationToken) is long version && version == manifest.SchemaVersion, "schema version");
                Check(await PackagedDatabase.ScalarAsync(connection, Query.Marketplace.Integrity, cancellationToken) is "ok", "integrity");
                Check(await PackagedDatabase.ScalarAsync(connection, Query.Marketplace.ForeignKeys, cancellationToken) is null, "foreign key");
                // Preparing fails when a table or column that the searches read is missing.
                await PackagedDatabase.ScalarAsync(connection, Query.Marketplace.ValidateShape, cancellationToken);
                Check(await PackagedDatabase.ScalarAsync(connection, Query.Marketplace.Revision, cancellationToken) is long revision && revision == manifest.Revision, "revision");
            }
            catch (SqliteException ex) { throw new InvalidDataException("The catalog snapshot is not a catalog that can be read.", ex); }
        }

        // Pooled connections would keep the old catalog open.
        SqliteConnection.ClearAllPools();
        File.Move(stagedPath, DatabasePath, overwrite: true);
    }

    private static void Check(bool passed, string check)
    {
        if (!passed) throw new InvalidDataException($"The catalog snapshot fails the {check} check.");
    }
}
