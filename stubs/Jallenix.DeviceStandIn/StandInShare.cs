// Stand-in for the phone's share sheet (MAUI Essentials IShare): each shared file is copied into
// the "outbox" folder under the device folder.
using Microsoft.Maui.ApplicationModel.DataTransfer;

namespace Jallenix.DeviceStandIn;

public sealed class StandInShare(string deviceDirectory) : IShare
{
    private readonly string _outbox = Path.Combine(deviceDirectory, "outbox");

    public Task RequestAsync(ShareFileRequest request)
    {
        var path = request.File!.FullPath;
        Directory.CreateDirectory(_outbox);
        File.Copy(path, Path.Combine(_outbox, Path.GetFileName(path)), overwrite: true);
        return Task.CompletedTask;
    }

    public Task RequestAsync(ShareTextRequest request) => throw new NotSupportedException();

    public Task RequestAsync(ShareMultipleFilesRequest request) => throw new NotSupportedException();
}
