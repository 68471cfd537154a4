using Jallenix.Common.Configuration;
using Jallenix.Interface.Database;
using Jallenix.Interface.Platform.Storage;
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
        try
        {
            if (_initialized) return;
            Directory.CreateDirectory(storage.AppDataDirectory);
            await PackagedDatabase.InstallAsync(storage, config.PackagedAssetName, InstalledPath, logger, cancellationToken);
            _initialized = true;
        }
        finally
        {
            _gate.Release();
        }
    }

    public SqliteConnection CreateReadOnlyConnection() => new(PackagedDatabase.ReadOnly(InstalledPath));
}
