using Jallenix.Interface.Database;
using Jallenix.Interface.Platform.Storage;
using Microsoft.Maui.Storage;

namespace Jallenix.Platforms.Maui.Storage;

/// <summary>
/// Restores the learner database from a file the learner picks; false when none is picked.
/// </summary>
public sealed class MauiLearnerBackupRestorer(
    ILearnerDatabaseBackupService backupService,
    IFilePicker filePicker) : ILearnerBackupRestorer
{
    public async Task<bool> RestoreAsync(CancellationToken cancellationToken)
    {
        var picked = await filePicker.PickAsync(new PickOptions { PickerTitle = "Choose a learner backup" });
        if (picked is null)
        {
            return false;
        }

        // The backup service checks a copy of the file before it replaces anything.
        await backupService.RestoreAsync(picked.FullPath, cancellationToken);
        return true;
    }
}
