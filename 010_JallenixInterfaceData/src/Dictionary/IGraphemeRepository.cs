/*
 * Declares grapheme lookup: details for a lexeme form, details by stable key, meaning search
 * filtered by an optional writing system code, and the writing systems offered for search. Only
 * the form lookup must be implemented.
 */
using Jallenix.Models.Dictionary;
using Jallenix.Models.Writing;

namespace Jallenix.Interface.Data.Dictionary;

public interface IGraphemeRepository
{
    Task<IReadOnlyList<GraphemeDetails>> GetGraphemeDetailsForFormAsync(
        long lexemeFormId,
        CancellationToken cancellationToken);

    Task<IReadOnlyList<GraphemeMeaningSearchResult>> SearchByMeaningAsync(
        string searchText,
        string? writingSystemCode,
        CancellationToken cancellationToken)
        => Task.FromResult<IReadOnlyList<GraphemeMeaningSearchResult>>([]);

    Task<IReadOnlyList<WritingSystem>> GetAvailableSearchWritingSystemsAsync(
        CancellationToken cancellationToken)
        => Task.FromResult<IReadOnlyList<WritingSystem>>([]);

    /// <summary>
    /// Unless overridden, every stable key resolves to null.
    /// </summary>
    Task<GraphemeDetails?> GetGraphemeDetailsAsync(
        string stableKey,
        CancellationToken cancellationToken)
        => Task.FromResult<GraphemeDetails?>(null);
}
