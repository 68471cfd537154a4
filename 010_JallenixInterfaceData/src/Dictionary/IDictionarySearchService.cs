using Jallenix.Models.Dictionary;
using Jallenix.Models.Writing;

namespace Jallenix.Interface.Dictionary;

public interface IDictionarySearchService
{
    /// <summary>
    /// Words and characters whose meaning matches, ranked, at most limit; a null writing system
    /// code means all.
    /// </summary>
    Task<IReadOnlyList<DictionarySearchResult>> SearchByMeaningAsync(
        string searchText,
        string? writingSystemCode,
        int limit,
        CancellationToken cancellationToken);

    Task<IReadOnlyList<WritingSystem>> GetAvailableWritingSystemsAsync(
        CancellationToken cancellationToken);
}
