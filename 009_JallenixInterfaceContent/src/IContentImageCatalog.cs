/*
 * Fetches images for many content items in one batched async call.
 */
using Jallenix.Models.Content;

namespace Jallenix.Interface.Content;

public interface IContentImageCatalog
{
    /// <summary>
    /// Returns a read-only dictionary keyed by content item key, each value a read-only list of
    /// asset references.
    /// </summary>
    Task<IReadOnlyDictionary<string, IReadOnlyList<ContentAssetReference>>> GetImagesAsync(
        IReadOnlyCollection<string> contentItemStableKeys,
        CancellationToken cancellationToken);
}
