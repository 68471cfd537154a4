/*
 * Declares the content source for game distractors: item lookup by one stable key or by many, and
 * a list of candidates compatible with a target item, capped by a limit.
 */
using Jallenix.Models.Games;

namespace Jallenix.Interface.Data.Games;

public interface IDistractorContentRepository
{
    Task<GameContentItem?> GetItemAsync(
        string stableKey,
        CancellationToken cancellationToken);

    Task<IReadOnlyList<GameContentItem>> GetItemsAsync(
        IReadOnlyCollection<string> stableKeys,
        CancellationToken cancellationToken);

    Task<IReadOnlyList<ContentDistractorCandidate>> GetCompatibleCandidatesAsync(
        string targetStableKey,
        int limit,
        CancellationToken cancellationToken);

    /// <summary>
    /// The default ignores eligibility and forwards to the three-argument overload, so implementers
    /// that skip it apply no eligibility filtering.
    /// </summary>
    Task<IReadOnlyList<ContentDistractorCandidate>> GetCompatibleCandidatesAsync(
        string targetStableKey,
        int limit,
        CancellationToken cancellationToken,
        DistractorEligibility eligibility)
        => GetCompatibleCandidatesAsync(targetStableKey, limit, cancellationToken);
}
