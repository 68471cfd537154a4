/*
 * Picks one speaking-practice item for a learner and records a correct spoken answer.
 * SelectItemAsync asks the practice selector for a single candidate, filtered by the injected
 * speaking eligibility. It then reloads the item's content and checks it again with the static
 * eligibility test before building a SpeakingGameItem from trimmed texts. RecordCorrectAsync
 * passes a successful speaking result with a fixed award to the learning service. The service
 * holds no state between calls, so the caller supplies the recent history.
 */
using Jallenix.Interface.Games;
using Jallenix.Interface.Learning;
using Jallenix.Models.Games;
using Jallenix.Models.Learning;

namespace Jallenix.Games;

public sealed class SpeakingGameService : ISpeakingGameService
{
    private readonly IPracticeItemSelector _selector;
    private readonly Jallenix.Interface.Data.Games.IDistractorContentRepository _content;
    private readonly ILearningService _learning;
    private readonly SpeakingCandidateEligibility _eligibility;
    /// <summary>
    /// Passed as the last LearningEvidence value for every correct speaking answer.
    /// </summary>
    private const decimal CorrectSpeakingAward = 2m;

    public SpeakingGameService(
        IPracticeItemSelector selector,
        Jallenix.Interface.Data.Games.IDistractorContentRepository content,
        ILearningService learning,
        SpeakingCandidateEligibility eligibility)
    {
        _selector = selector;
        _content = content;
        _learning = learning;
        _eligibility = eligibility;
    }

    public async Task<SpeakingGameItem?> SelectItemAsync(
        Guid learnerProfileId,
        IReadOnlyList<PracticeSelectionHistoryItem> recentHistory,
        CancellationToken cancellationToken)
    {
        // Requests only the speaking skill. SingleOrDefault gives null when nothing qualifies and
        // throws if the selector returns more than one candidate.
        var candidate = (await _selector.SelectAsync(
                new PracticeSelectionRequest(
                    learnerProfileId,
                    new[] { "speaking" },
                    recentHistory,
                    1,
                    100,
                    null),
                _eligibility,
                cancellationToken))
            .SingleOrDefault();
        if (candidate is null)
        {
            return null;
        }

        var item = await _content.GetItemAsync(
            candidate.LearningItemStableKey,
            cancellationToken);
        // The content is checked again because the item may be missing or may fail the static
        // eligibility test. Either case ends with null instead of an exception.
        if (item is null || !SpeakingCandidateEligibility.IsEligible(item))
        {
            return null;
        }

        // The only accepted pronunciation is the item's own trimmed pronunciation text, so
        // matching rests on that one string.
        return new SpeakingGameItem(
            item.StableKey,
            item.AnswerText.Trim(),
            item.PronunciationText.Trim(),
            item.PromptText.Trim(),
            new[] { item.PronunciationText.Trim() },
            candidate.SkillCode);
    }

    public Task RecordCorrectAsync(
        Guid learnerProfileId,
        string learningItemStableKey,
        CancellationToken cancellationToken)
        => _learning.RecordResultAsync(
            new LearningEvidence(
                learnerProfileId,
                new LearningItemReference(learningItemStableKey),
                "speaking",
                true,
                null,
                Array.Empty<LearningItemReference>(),
                CorrectSpeakingAward),
            cancellationToken);
}
