using Jallenix.Interface.Platform.Storage;
using Jallenix.Queries;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace Jallenix.Database;

/// <summary>
/// A database shipped in the app package: installed into app data, again whenever the packaged
/// content version differs from the installed one, and opened read-only.
/// </summary>
internal static class PackagedDatabase
{
    // Unpooled, so that no ATTACH outlives its connection and no handle holds a replaced file.
    public static string ReadOnly(string path) =>
        new SqliteConnectionStringBuilder { DataSource = path, Mode = SqliteOpenMode.ReadOnly, Pooling = false }.ToString();

    /// <summary>
    /// Copies the packaged file beside the installed one and moves it into place unless the
    /// installed copy already has the same content version.
    /// </summary>
    public static async Task InstallAsync(IApplicationStorage storage, string packagedName, string installedPath, ILogger? logger, CancellationToken cancellationToken)
    {
        var temporaryPath = installedPath + ".tmp";
        try
        {
            await using (var package = await storage.OpenPackagedFileAsync(packagedName, cancellationToken)
                ?? throw new FileNotFoundException("The app package holds no such database.", packagedName))
            await using (var file = File.Create(temporaryPath))
                await package.CopyToAsync(file, cancellationToken);
            var packagedVersion = await ReadVersionAsync(temporaryPath, cancellationToken);
            if (File.Exists(installedPath) && await ReadVersionAsync(installedPath, cancellationToken) == packagedVersion)
                return;
            File.Move(temporaryPath, installedPath, overwrite: true);
            logger?.LogInformation("Installed {FileName} version {Version}.", Path.GetFileName(installedPath), packagedVersion);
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
        return await ScalarAsync(connection, Query.ContentDatabaseVersion, cancellationToken) as string;
    }

    /// <summary>
    /// The first column of the first row, with NULL as null.
    /// </summary>
    public static async Task<object?> ScalarAsync(SqliteConnection connection, string sql, CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = sql;
        var value = await command.ExecuteScalarAsync(cancellationToken);
        return value is DBNull ? null : value;
    }
}
