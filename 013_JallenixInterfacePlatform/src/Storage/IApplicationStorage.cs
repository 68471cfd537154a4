/*
 * Provides an app data directory path and asynchronous opening of packaged files by name, where
 * the returned stream may be null.
 */
namespace Jallenix.Interface.Platform.Storage;

public interface IApplicationStorage
{
    string AppDataDirectory { get; }

    Task<Stream?> OpenPackagedFileAsync(
        string fileName,
        CancellationToken cancellationToken);
}
