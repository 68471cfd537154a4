/*
 * Declares lexeme lookup. Meaning search capped by a limit and word details by stable key must be
 * implemented. Stable-key resolution, representation search and gloss lookup have default bodies
 * that return empty results.
 */
using Jallenix.Models.Content;
using Jallenix.Models.Dictionary;

namespace Jallenix.Interface.Data.Dictionary;

public interface ILexemeRepository
{
    Task<IReadOnlyList<LexemeSearchResult>> SearchByMeaningAsync(
        string searchText,
        int limit,
        CancellationToken cancellationToken);

    Task<WordDetails?> GetWordDetailsAsync(
        string stableKey,
        CancellationToken cancellationToken);

    Task<IReadOnlyDictionary<string, string>> ResolveStableKeysAsync(
        IReadOnlyCollection<string> representations,
        CancellationToken cancellationToken)
        => Task.FromResult<IReadOnlyDictionary<string, string>>(
            new Dictionary<string, string>());

    /// <summary>
    /// The default projects each request to its Representation and calls the string overload, so
    /// any other request fields are dropped. Combined with that overload's own default, the result
    /// is an empty dictionary.
    /// </summary>
    Task<IReadOnlyDictionary<string, string>> ResolveStableKeysAsync(
        IReadOnlyCollection<LexemeResolutionRequest> requests,
        CancellationToken cancellationToken)
        => ResolveStableKeysAsync(
            requests.Select(request => request.Representation).ToArray(),
            cancellationToken);

    Task<IReadOnlyList<LexemeMeaningSearchResult>> SearchRepresentationsByMeaningAsync(
        string searchText,
        string? writingSystemCode,
        CancellationToken cancellationToken)
        => Task.FromResult<IReadOnlyList<LexemeMeaningSearchResult>>([]);

    /// <summary>
    /// Unless overridden, returns an empty dictionary, so no requested stable key maps to any
    /// glosses.
    /// </summary>
    Task<IReadOnlyDictionary<string, IReadOnlyList<string>>> GetGlossesAsync(
        IReadOnlyCollection<string> stableKeys,
        CancellationToken cancellationToken)
        => Task.FromResult<IReadOnlyDictionary<string, IReadOnlyList<string>>>(
            new Dictionary<string, IReadOnlyList<string>>());
}
