/*
 * Contract for asynchronously sharing text content under a given file name, with cancellation.
 */
namespace Jallenix.Interface.Platform.Diagnostics;

public interface IDiagnosticFileShareService
{
   Task ShareTextFileAsync(
      string fileName,
      string content,
      CancellationToken cancellationToken);
}
