using Jallenix.Interface.Platform.Storage;
using Microsoft.Maui.Storage;

namespace Jallenix.Platforms.Maui.Storage;

/// <summary>
/// App data and packaged files through the device's file system; a file the package does not hold
/// opens as null.
/// </summary>
public sealed class MauiApplicationStorage(IFileSystem fileSystem) : IApplicationStorage
{
    public string AppDataDirectory => fileSystem.AppDataDirectory;

    public async Task<Stream?> OpenPackagedFileAsync(string fileName, CancellationToken cancellationToken)
    {
        // The device calls take no token, so cancellation is only checked before them.
        cancellationToken.ThrowIfCancellationRequested();
        return await fileSystem.AppPackageFileExistsAsync(fileName)
            ? await fileSystem.OpenAppPackageFileAsync(fileName)
            : null;
    }
}
