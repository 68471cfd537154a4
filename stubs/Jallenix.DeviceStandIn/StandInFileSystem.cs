// Stand-in for the phone's file system (MAUI Essentials IFileSystem): app data and cache are
// folders under the device folder, and the app package is the app's packaged Resources/Raw folder.
using Microsoft.Maui.Storage;

namespace Jallenix.DeviceStandIn;

public sealed class StandInFileSystem(string deviceDirectory, string packageDirectory) : IFileSystem
{
    public string AppDataDirectory { get; } = Directory.CreateDirectory(Path.Combine(deviceDirectory, "appdata")).FullName;

    public string CacheDirectory { get; } = Directory.CreateDirectory(Path.Combine(deviceDirectory, "cache")).FullName;

    public Task<bool> AppPackageFileExistsAsync(string filename) => Task.FromResult(File.Exists(Path.Combine(packageDirectory, filename)));

    public Task<Stream> OpenAppPackageFileAsync(string filename) => Task.FromResult<Stream>(File.OpenRead(Path.Combine(packageDirectory, filename)));
}
