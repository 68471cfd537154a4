using Jallenix.Interface.Database;
using Jallenix.Interface.Platform.Storage;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Storage;

namespace Jallenix.Platforms.Maui.Storage;

/// <summary>
/// Writes a snapshot of the learner database to a timestamped file in the cache folder and hands
/// it to the share sheet.
/// </summary>
public sealed class MauiLearnerBackupExporter(
    ILearnerDatabaseBackupService backupService,
    IFileSystem fileSystem,
    IShare share) : ILearnerBackupExporter
{
    public async Task ExportAsync(CancellationToken cancellationToken)
    {
        var path = Path.Combine(fileSystem.CacheDirectory, $"jallenix-learner-{DateTime.Now:yyyyMMdd-HHmmss}.db");
        await backupService.CreateBackupAsync(path, cancellationToken);
        await share.RequestAsync(new ShareFileRequest { Title = "Jallenix learner backup", File = new ShareFile(path) });
    }
}
