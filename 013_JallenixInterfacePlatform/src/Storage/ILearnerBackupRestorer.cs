/*
 * Asynchronous, cancellable restore operation that reports its outcome as a boolean.
 */
namespace Jallenix.Interface.Platform.Storage;

public interface ILearnerBackupRestorer
{
    Task<bool> RestoreAsync(CancellationToken cancellationToken);
}
