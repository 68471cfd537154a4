/*
 * Narrows practice candidates to those whose learning item exists in the content repository and
 * whose pronunciation yields at least one spelling form. This keeps Spell It to items it can build
 * tiles for.
 */
using Jallenix.Interface.Data.Games;
using Jallenix.Interface.Games;
using Jallenix.Models.Games;
using Jallenix.Models.Quests;

namespace Jallenix.Games;

public sealed class SpellItCandidateEligibility : IPracticeCandidateEligibility
{
    private readonly IDistractorContentRepository _content;
    private readonly ISpellingFormProvider _spelling;

    public SpellItCandidateEligibility(
        IDistractorContentRepository content,
        ISpellingFormProvider spelling)
    {
        _content = content;
        _spelling = spelling;
    }

    public async Task<IReadOnlyList<PracticeCandidate>> GetEligibleAsync(
        Guid learnerProfileId,
        IReadOnlyList<PracticeCandidate> candidates,
        CancellationToken ct)
    {
        // Loads all needed items in one call, with duplicate keys removed first. ToDictionary
        // throws if the repository returns two items with the same stable key.
        var itemsByKey = (await _content.GetItemsAsync(
                candidates
                    .Select(candidate => candidate.LearningItemStableKey)
                    .Distinct(StringComparer.Ordinal)
                    .ToArray(),
                ct))
            .ToDictionary(
                item => item.StableKey,
                StringComparer.Ordinal);
        // Keeps the original candidate order and any duplicate candidates. A candidate whose item
        // was not returned is dropped.
        return candidates
            .Where(candidate =>
                itemsByKey.TryGetValue(
                    candidate.LearningItemStableKey,
                    out var item)
                && _spelling.GetForms(item.PronunciationText).Count > 0)
            .ToArray();
    }
}
