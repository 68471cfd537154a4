using Jallenix.Common.Configuration;
using Jallenix.Interface.Database;
using Jallenix.Interface.Platform.Storage;
using Jallenix.Queries;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace Jallenix.Database;

/// <summary>
/// The built-in quest database, copied from the app package into the app data folder and copied
/// again whenever the packaged content version differs from the installed one.
/// </summary>
public sealed class QuestDatabaseService(
    QuestDatabaseConfig config,
    IApplicationStorage storage,
    ILogger<QuestDatabaseService>? logger = null)
    : IQuestDatabaseService
{
    private readonly SemaphoreSlim _gate = new(1, 1);
    private volatile bool _initialized;

    private string InstalledPath => Path.Combine(storage.AppDataDirectory, config.InstalledFileName);

    /// <summary>
    /// Installs the file once; concurrent callers wait for the same installation, and a failed
    /// attempt is tried again by the next call.
    /// </summary>
    public async Task InitializeAsync(CancellationToken cancellationToken)
    {
        if (_initialized) return;
        await _gate.WaitAsync(cancellationToken);
        var temporaryPath = InstalledPath + ".tmp";
        try
        {
            if (_initialized) return;
            Directory.CreateDirectory(storage.AppDataDirectory);
            await using (var package = await storage.OpenPackagedFileAsync(config.PackagedAssetName, cancellationToken)
                ?? throw new FileNotFoundException("The app package holds no quest database.", config.PackagedAssetName))
            await using (var file = File.Create(temporaryPath))
                await package.CopyToAsync(file, cancellationToken);
            var packagedVersion = await ReadVersionAsync(temporaryPath, cancellationToken);
            if (!File.Exists(InstalledPath) || await ReadVersionAsync(InstalledPath, cancellationToken) != packagedVersion)
            {
                File.Move(temporaryPath, InstalledPath, overwrite: true);
                logger?.LogInformation("Installed quest database version {Version}.", packagedVersion);
            }

            _initialized = true;
        }
        finally
        {
            File.Delete(temporaryPath);
            _gate.Release();
        }
    }

    public SqliteConnection CreateReadOnlyConnection() => new(ReadOnly(InstalledPath));

    // Unpooled, so that no handle holds a replaced file.
    private static string ReadOnly(string path) =>
        new SqliteConnectionStringBuilder { DataSource = path, Mode = SqliteOpenMode.ReadOnly, Pooling = false }.ToString();

    private static async Task<string?> ReadVersionAsync(string path, CancellationToken cancellationToken)
    {
        await using var connection = new SqliteConnection(ReadOnly(path));
        await connection.OpenAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        command.CommandText = Query.ContentDatabaseVersion;
        return await command.ExecuteScalarAsync(cancellationToken) as string;
    }
}
