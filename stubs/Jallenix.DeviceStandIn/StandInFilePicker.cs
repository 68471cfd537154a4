// Stand-in for the phone's file picker (MAUI Essentials IFilePicker): it picks the file placed in
// the "inbox" folder under the device folder; with none there, the pick is cancelled (null).
using Microsoft.Maui.Storage;

namespace Jallenix.DeviceStandIn;

public sealed class StandInFilePicker(string deviceDirectory) : IFilePicker
{
    private readonly string _inbox = Path.Combine(deviceDirectory, "inbox");

    public Task<FileResult?> PickAsync(PickOptions? options = null)
    {
        var path = Directory.Exists(_inbox) ? Directory.EnumerateFiles(_inbox).FirstOrDefault() : null;
        return Task.FromResult(path is null ? null : new FileResult(path));
    }

    public Task<IEnumerable<FileResult>?> PickMultipleAsync(PickOptions? options = null) => throw new NotSupportedException();
}
