using System.Data;
using Jallenix.Common.Configuration;
using Jallenix.Interface.Database;
using Jallenix.Interface.Platform.Storage;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace Jallenix.Database;

/// <summary>
/// The core and language-content databases, copied from the app package into the app data folder
/// and copied again whenever the packaged content version differs from the installed one.
/// </summary>
public sealed class ContentDatabaseService(
    ContentDatabaseConfig config,
    IApplicationStorage storage,
    ILogger<ContentDatabaseService>? logger = null)
    : IContentDatabaseService
{
    private readonly SemaphoreSlim _gate = new(1, 1);
    private volatile bool _initialized;

    /// <summary>
    /// Installs both files once; concurrent callers wait for the same installation, and a failed
    /// attempt is tried again by the next call.
    /// </summary>
    public async Task InitializeAsync(CancellationToken cancellationToken)
    {
        if (_initialized) return;
        await _gate.WaitAsync(cancellationToken);
        try
        {
            if (_initialized) return;
            Directory.CreateDirectory(storage.AppDataDirectory);
            await PackagedDatabase.InstallAsync(storage, config.CorePackagedAssetName, InstalledPath(config.InstalledCoreFileName), logger, cancellationToken);
            await PackagedDatabase.InstallAsync(storage, config.LanguageContentPackagedAssetName, InstalledPath(config.InstalledLanguageContentFileName), logger, cancellationToken);
            _initialized = true;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Opens the language content read-only and ATTACHes the core file each time the connection
    /// opens, so the tables of both resolve without a prefix.
    /// </summary>
    public SqliteConnection CreateReadOnlyLanguageContentConnection()
    {
        var connection = new SqliteConnection(PackagedDatabase.ReadOnly(InstalledPath(config.InstalledLanguageContentFileName)));
        connection.StateChange += (_, change) =>
        {
            if (change.CurrentState != ConnectionState.Open) return;
            using var attach = connection.CreateCommand();
            attach.CommandText = "ATTACH DATABASE @path AS core;";
            attach.Parameters.AddWithValue("@path", InstalledPath(config.InstalledCoreFileName));
            attach.ExecuteNonQuery();
        };
        return connection;
    }

    private string InstalledPath(string fileName) => Path.Combine(storage.AppDataDirectory, fileName);
}
