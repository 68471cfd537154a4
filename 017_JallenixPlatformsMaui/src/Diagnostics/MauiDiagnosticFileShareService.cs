using Jallenix.Interface.Platform.Diagnostics;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Storage;

namespace Jallenix.Platforms.Maui.Diagnostics;

/// <summary>
/// Writes the text to the named file in the cache folder and hands it to the share sheet.
/// </summary>
public sealed class MauiDiagnosticFileShareService(IFileSystem fileSystem, IShare share) : IDiagnosticFileShareService
{
    public async Task ShareTextFileAsync(string fileName, string content, CancellationToken cancellationToken)
    {
        var path = Path.Combine(fileSystem.CacheDirectory, fileName);
        await File.WriteAllTextAsync(path, content, cancellationToken);
        await share.RequestAsync(new ShareFileRequest { Title = fileName, File = new ShareFile(path) });
    }
}
