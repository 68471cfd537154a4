/*
 * Asynchronous, cancellable export operation with no parameters and no result value.
 */
namespace Jallenix.Interface.Platform.Storage;

public interface ILearnerBackupExporter
{
    Task ExportAsync(CancellationToken cancellationToken);
}
