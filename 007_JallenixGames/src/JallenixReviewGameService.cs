/*
 * Runs multiple-choice review rounds for reading and listening. A target comes either from the
 * practice selector, which is given this instance's recent history, or from a supplied test
 * target; the private CreateRoundAsync loads its content, requests up to five distractors, loads
 * those, decides which side of each item is shown and builds up to six deduplicated, shuffled
 * choices. CompleteRoundAsync turns the selection and response time into a recall rating and
 * weighted evidence for the learning service. The recent history and alternating direction live on
 * the instance, not per learner, and ResetSession clears both.
 */
using Jallenix.Interface.Data.Games;
using Jallenix.Interface.Games;
using Jallenix.Interface.Learning;
using Jallenix.Models.Games;
using Jallenix.Models.Quests;
using Jallenix.Models.Learning;

namespace Jallenix.Games;

/// <summary>
/// Mode-neutral Jallenix Review service. It obtains in-memory reading or listening candidates from the shared selector and submits only the
/// learner's final answer to the learning service.
/// </summary>
public sealed class JallenixReviewGameService : IJallenixReviewGameService
{
    /// <summary>
    /// Maximum answer choices shown for a focused review round.
    /// </summary>
    private const int ChoiceLimit = 6;
    /// <summary>
    /// Recent target history retained in the current application session.
    /// </summary>
    private const int RecentHistoryLimit = 6;

    private readonly IPracticeItemSelector _selector;
    private readonly IDistractorService _distractors;
    private readonly IDistractorContentRepository _content;
    private readonly ILearningService _learning;
    /// <summary>
    /// Newest first, trimmed to RecentHistoryLimit; only rounds actually returned are added.
    /// </summary>
    private readonly List<PracticeSelectionHistoryItem> _recentHistory = new();
    /// <summary>
    /// Flipped after each reading round that does not use English answers.
    /// </summary>
    private JallenixReviewPromptDirection _nextDirection = JallenixReviewPromptDirection.PromptToAnswer;

    public JallenixReviewGameService(IPracticeItemSelector selector, IDistractorService distractors, IDistractorContentRepository content, ILearningService learning)
    {
        _selector = selector; _distractors = distractors; _content = content; _learning = learning;
    }

    public void ResetSession() { _recentHistory.Clear(); _nextDirection = JallenixReviewPromptDirection.PromptToAnswer; }

    public async Task<JallenixReviewRound?> CreateRoundAsync(
        Guid learnerProfileId,
        IReadOnlyCollection<string> skillCodes,
        bool englishLexemeAnswersOnly,
        CancellationToken ct)
    {
        if (learnerProfileId == Guid.Empty) throw new ArgumentException("Learner profile ID is required.", nameof(learnerProfileId));
        ArgumentNullException.ThrowIfNull(skillCodes);
        // Empty sets and any code other than reading or listening are rejected.
        if (skillCodes.Count == 0 || skillCodes.Any(skill => skill != "reading" && skill != "listening")) throw new ArgumentException("Jallenix Review requires Reading, Listening, or both.", nameof(skillCodes));
        // The history is copied so later inserts do not alter the request.
        var candidates = await _selector.SelectAsync(new PracticeSelectionRequest(learnerProfileId, skillCodes, _recentHistory.ToArray(), 1, 100, null), ct);
        // No candidate yields a null round; more than one makes SingleOrDefault throw.
        var candidate = candidates.SingleOrDefault();
        return candidate is null ? null : await CreateRoundAsync(learnerProfileId, candidate, englishLexemeAnswersOnly, decimal.One, ct);
    }

    public Task<JallenixReviewRound?> CreateRoundAsync(
        Guid learnerProfileId,
        GameTestTarget target,
        bool englishLexemeAnswersOnly,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(target);
        // A null skill code also fails this pattern.
        if (target.SkillCode is not ("reading" or "listening")) throw new ArgumentException("Jallenix Review requires a Reading or Listening target.", nameof(target));
        // Inclusive range zero to one; CompleteRoundAsync scales correct answers by it.
        ValidateMasteryMultiplier(target.MasteryAwardMultiplier, nameof(target));
        return CreateRoundAsync(learnerProfileId, new PracticeCandidate(target.QuestStableKey, target.LearningItemStableKey, target.SkillCode, 0, null, 0, 1, 1), englishLexemeAnswersOnly, target.MasteryAwardMultiplier, ct);
    }

    private async Task<JallenixReviewRound?> CreateRoundAsync(Guid learnerProfileId, PracticeCandidate candidate, bool englishLexemeAnswersOnly, decimal masteryAwardMultiplier, CancellationToken ct)
    {
        // Unknown target content ends the round creation with null.
        var target = await _content.GetItemAsync(candidate.LearningItemStableKey, ct);
        if (target is null) return null;
        var selectedDistractors = await _distractors.GetDistractorsAsync(new DistractorRequest(learnerProfileId, target.StableKey, candidate.SkillCode, ChoiceLimit - 1, Array.Empty<string>(), candidate.QuestStableKey, default), ct);
        var items = await _content.GetItemsAsync(selectedDistractors.Select(item => item.LearningItemStableKey).ToArray(), ct);
        // Without any distractor content no choices can be built, so null is returned.
        if (items.Count == 0) return null;
        var listening = candidate.SkillCode == "listening";
        // "is" binds before "&&", so this is true only when the flag is set and the item is a
        // lexeme or phrase.
        var englishAnswers = englishLexemeAnswersOnly && target.ItemTypeCode is "lexeme" or "phrase";
        // Listening always shows the prompt side. With English answers in reading it shows the
        // answer side. Otherwise it takes the alternating direction.
        var direction = englishAnswers && !listening ? JallenixReviewPromptDirection.AnswerToPrompt : listening ? JallenixReviewPromptDirection.PromptToAnswer : _nextDirection;
        // English mode always shows each choice's prompt text; otherwise prompt-to-answer shows
        // answer text and answer-to-prompt shows prompt text.
        string VisibleValue(GameContentItem item) => englishAnswers ? item.PromptText : direction == JallenixReviewPromptDirection.PromptToAnswer ? item.AnswerText : item.PromptText;
        // Flips before the choice-count check, so a reading round that later returns null still
        // advances the direction; listening and English rounds leave it untouched.
        if (!listening && !englishAnswers) _nextDirection = direction == JallenixReviewPromptDirection.PromptToAnswer ? JallenixReviewPromptDirection.AnswerToPrompt : JallenixReviewPromptDirection.PromptToAnswer;
        // Distractors must match the target's type and, in English mode, contain a letter or
        // digit. Prepending the target makes First() keep it when a distractor normalizes to the
        // same visible text; at most six survive before shuffling.
        var choices = items.Where(item => item.ItemTypeCode == target.ItemTypeCode && item.StableKey != target.StableKey && (!englishAnswers || IsUsefulEnglishAnswer(VisibleValue(item))))
                           .Prepend(target)
                           .GroupBy(item => NormalizeVisibleChoice(VisibleValue(item)), StringComparer.Ordinal).Select(group => group.First()).Take(ChoiceLimit)
                           .OrderBy(_ => Random.Shared.Next()).Select(item => new JallenixReviewChoice(item.StableKey, VisibleValue(item), item.StableKey == target.StableKey)).ToArray();
        // At least the target and one distinct distractor are needed.
        if (choices.Length < 2) return null;
        _recentHistory.Insert(0, new PracticeSelectionHistoryItem(target.StableKey, candidate.SkillCode));
        if (_recentHistory.Count > RecentHistoryLimit) _recentHistory.RemoveRange(RecentHistoryLimit, _recentHistory.Count - RecentHistoryLimit);
        // The prompt shows the side opposite the choices: "Listen" for listening, the target's
        // answer text in English mode, else the side the direction does not show in choices.
        return new JallenixReviewRound(learnerProfileId, target.StableKey, target.ItemTypeCode, candidate.SkillCode,
            direction, listening ? "Listen" : englishAnswers ? target.AnswerText : direction == JallenixReviewPromptDirection.PromptToAnswer ? target.PromptText : target.AnswerText, target.AnswerText, target.PromptText, target.PronunciationText, choices, masteryAwardMultiplier);
    }

    public async Task<JallenixReviewRoundResult> CompleteRoundAsync(JallenixReviewRound round, string selectedItemStableKey, TimeSpan responseTime, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(round);
        // An unknown key leaves selected null and is graded wrong rather than throwing.
        var selected = round.Choices.SingleOrDefault(choice => choice.LearningItemStableKey == selectedItemStableKey);
        var correct = selected?.IsCorrect == true;
        var rating = correct ? GetRecallRating(responseTime) : 1;
        // Correct with multiplier one uses the rating; otherwise it is floored, e.g. rating 5 ×
        // 0.5 = 2.5 → 2, and multiplier 0 gives 0. Wrong answers weigh 1.
        decimal evidenceWeight = correct
            ? round.MasteryAwardMultiplier == decimal.One ? rating : Math.Floor(rating * round.MasteryAwardMultiplier)
            : rating;
        // A confused item is reported only when a shown wrong choice was picked; every incorrect
        // choice in the round is passed as the distractor set.
        await _learning.RecordResultAsync(new LearningEvidence(round.LearnerProfileId,
            new LearningItemReference(round.TargetItemStableKey), round.SkillCode, correct, selected is null || selected.IsCorrect
                ? null : new LearningItemReference(selected.LearningItemStableKey),
            round.Choices.Where(choice => !choice.IsCorrect).Select(choice => new LearningItemReference(choice.LearningItemStableKey)).ToArray(),
            evidenceWeight), ct);
        return new JallenixReviewRoundResult(correct, rating, round.TargetItemStableKey, selected?.LearningItemStableKey);
    }

    /// <summary>
    /// Inclusive bounds: 3 seconds rates 5, 5 → 4, 10 → 3, 20 → 2, anything over 30 → 1.
    /// </summary>
    public static int GetRecallRating(TimeSpan responseTime) => responseTime.TotalSeconds switch { <= 3 => 5, <= 7 => 4, <= 15 => 3, <= 30 => 2, _ => 1 };

    private static string NormalizeVisibleChoice(string value)
    {
        // NFKC folds compatibility forms such as full-width letters, format characters such as
        // zero-width spaces are dropped, whitespace becomes a space and letters are upper-cased
        // invariantly.
        var normalized = new string(value.Normalize(System.Text.NormalizationForm.FormKC)
            .Where(character => System.Globalization.CharUnicodeInfo.GetUnicodeCategory(character) != System.Globalization.UnicodeCategory.Format)
            .Select(character => char.IsWhiteSpace(character) ? ' ' : char.ToUpperInvariant(character)).ToArray());
        return string.Join(' ', normalized.Split(' ', StringSplitOptions.RemoveEmptyEntries));
    }

    /// <summary>
    /// Text made only of punctuation or symbols is rejected as an English choice.
    /// </summary>
    private static bool IsUsefulEnglishAnswer(string value) => value.Any(char.IsLetterOrDigit);

    private static void ValidateMasteryMultiplier(decimal multiplier, string parameterName)
    {
        if (multiplier is < 0 or > 1) throw new ArgumentOutOfRangeException(parameterName, "Mastery award multiplier must be between zero and one.");
    }
}
