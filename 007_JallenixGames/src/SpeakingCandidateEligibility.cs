/*
 * Filters practice candidates down to those whose content can be spoken. Each distinct item key is
 * looked up once. Only lexeme or phrase items with non-blank prompt, answer and pronunciation
 * texts, where the answer and pronunciation contain a letter, pass. Candidates keep their input
 * order, duplicates included, and a candidate whose item is not returned is dropped.
 */
using Jallenix.Interface.Data.Games;
using Jallenix.Interface.Games;
using Jallenix.Models.Quests;

namespace Jallenix.Games;

public sealed class SpeakingCandidateEligibility(IDistractorContentRepository content)
    : IPracticeCandidateEligibility
{
    public async Task<IReadOnlyList<PracticeCandidate>> GetEligibleAsync(
        Guid learnerProfileId,
        IReadOnlyList<PracticeCandidate> candidates,
        CancellationToken ct)
    {
        var items = await content.GetItemsAsync(
            candidates.Select(candidate => candidate.LearningItemStableKey).Distinct(StringComparer.Ordinal).ToArray(), ct);
        var eligible = items.Where(IsEligible).Select(item => item.StableKey)
            .ToHashSet(StringComparer.Ordinal);
        return candidates.Where(candidate => eligible.Contains(candidate.LearningItemStableKey)).ToArray();
    }

    public static bool IsEligible(Models.Games.GameContentItem item)
    {
        // Requiring a letter rejects texts made only of digits, punctuation or symbols.
        return item.ItemTypeCode is "lexeme" or "phrase"
            && !string.IsNullOrWhiteSpace(item.AnswerText)
            && !string.IsNullOrWhiteSpace(item.PromptText)
            && !string.IsNullOrWhiteSpace(item.PronunciationText)
            && item.AnswerText.Any(char.IsLetter)
            && item.PronunciationText.Any(char.IsLetter);
    }
}
