/*
 * Asynchronously looks up one content example by its stable key; a null result means none was
 * found.
 */
using Jallenix.Models.Content;

namespace Jallenix.Interface.Content;

public interface IContentExampleCatalog
{
    Task<ContentExample?> GetExampleAsync(string contentItemStableKey, CancellationToken cancellationToken);
}
