using System.Data;
using Jallenix.Common.Configuration;
using Jallenix.Interface.Database;
using Jallenix.Interface.Platform.Storage;
using Jallenix.Queries;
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
    /// attempt is tried again by the next call. Throws when a configured name is blank.
    /// </summary>
    public async Task InitializeAsync(CancellationToken cancellationToken)
    {
        if (_initialized) return;
        await _gate.WaitAsync(cancellationToken);
        try
        {
            if (_initialized) return;
            if (new[] { config.CorePackagedAssetName, config.LanguageContentPackagedAssetName, config.InstalledCoreFileName, config.InstalledLanguageContentFileName }.Any(string.IsNullOrWhiteSpace))
                throw new InvalidOperationException("ContentDatabaseConfig must name the packaged and installed content databases.");
            Directory.CreateDirectory(storage.AppDataDirectory);
            await InstallAsync(config.CorePackagedAssetName, config.InstalledCoreFileName, cancellationToken);
            await InstallAsync(config.LanguageContentPackagedAssetName, config.InstalledLanguageContentFileName, cancellationToken);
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
        var connection = new SqliteConnection(ReadOnly(InstalledPath(config.InstalledLanguageContentFileName)));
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

    // Unpooled, so that no ATTACH outlives its connection and no handle holds a replaced file.
    private static string ReadOnly(string path) =>
        new SqliteConnectionStringBuilder { DataSource = path, Mode = SqliteOpenMode.ReadOnly, Pooling = false }.ToString();

    /// <summary>
    /// Copies the packaged file beside the installed one and moves it into place unless the
    /// installed copy already has the same content version.
    /// </summary>
    private async Task InstallAsync(string packagedName, string installedName, CancellationToken cancellationToken)
    {
        var installedPath = InstalledPath(installedName);
        var temporaryPath = installedPath + ".tmp";
        try
        {
            await using (var package = await storage.OpenPackagedFileAsync(packagedName, cancellationToken)
                ?? throw new FileNotFoundException("The app package holds no such content database.", packagedName))
            await using (var file = File.Create(temporaryPath))
                await package.CopyToAsync(file, cancellationToken);
            var packagedVersion = await ReadVersionAsync(temporaryPath, cancellationToken);
            if (File.Exists(installedPath) && await ReadVersionAsync(installedPath, cancellationToken) == packagedVersion)
                return;
            File.Move(temporaryPath, installedPath, overwrite: true);
            logger?.LogInformation("Installed content database {FileName} version {Version}.", installedName, packagedVersion);
        }
        finally
        {
            File.Delete(temporaryPath);
        }
    }

    private static async Task<string?> ReadVersionAsync(string path, CancellationToken cancellationToken)
    {
        await using var connection = new SqliteConnection(ReadOnly(path));
        await connection.OpenAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        command.CommandText = Query.ContentDatabaseVersion;
        return await command.ExecuteScalarAsync(cancellationToken) as string;
    }
}
