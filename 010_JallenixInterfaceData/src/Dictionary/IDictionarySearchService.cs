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

    /// <summary>
    /// Runs one cold search so that the first real search is fast.
    /// </summary>
    Task WarmUpAsync(CancellationToken cancellationToken);

    Task<IReadOnlyList<WritingSystem>> GetAvailableWritingSystemsAsync(
        CancellationToken cancellationToken);
}
