using Jallenix.Interface.Database;
using Jallenix.Interface.Platform.Storage;
using Microsoft.Maui.Storage;

namespace Jallenix.Platforms.Maui.Storage;

/// <summary>
/// Restores the learner database from a file the learner picks; false when none is picked. The
/// picked file is copied into the cache folder first and restored from there.
/// </summary>
public sealed class MauiLearnerBackupRestorer(
    ILearnerDatabaseBackupService backupService,
    IFileSystem fileSystem,
    IFilePicker filePicker) : ILearnerBackupRestorer
{
    public async Task<bool> RestoreAsync(CancellationToken cancellationToken)
    {
        var picked = await filePicker.PickAsync(new PickOptions { PickerTitle = "Choose a learner backup" });
        if (picked is null)
        {
            return false;
        }

        var path = Path.Combine(fileSystem.CacheDirectory, $"restore-{Guid.NewGuid():N}.db");
        try
        {
            // The picker hands over a file on the device's storage, read by its path.
            await using (var source = File.OpenRead(picked.FullPath))
            await using (var target = File.Create(path))
            {
                await source.CopyToAsync(target, cancellationToken);
            }

            await backupService.RestoreAsync(path, cancellationToken);
            return true;
        }
        finally
        {
            File.Delete(path);
        }
    }
}
