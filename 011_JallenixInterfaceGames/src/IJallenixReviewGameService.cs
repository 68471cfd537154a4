/*
 * Builds and scores single-choice review rounds from skill codes or, where an implementer
 * overrides it, from one assigned target.
 */
using Jallenix.Models.Games;

namespace Jallenix.Interface.Games;

public interface IJallenixReviewGameService
{
    void ResetSession();

    /// <summary>
    /// Returns null when nothing can be played.
    /// </summary>
    Task<JallenixReviewRound?> CreateRoundAsync(
        Guid learnerProfileId,
        IReadOnlyCollection<string> skillCodes,
        bool englishLexemeAnswersOnly,
        CancellationToken cancellationToken);

    /// <summary>
    /// Scores the learner's chosen item key against the round and also receives how long the answer
    /// took.
    /// </summary>
    Task<JallenixReviewRoundResult> CompleteRoundAsync(
        JallenixReviewRound round,
        string selectedItemStableKey,
        TimeSpan responseTime,
        CancellationToken cancellationToken);

    /// <summary>
    /// Unlike the skill-code overload, this returns a non-nullable round. By default it throws
    /// NotSupportedException.
    /// </summary>
    Task<JallenixReviewRound> CreateRoundAsync(
        Guid learnerProfileId,
        GameTestTarget target,
        bool englishLexemeAnswersOnly,
        CancellationToken cancellationToken)
        => throw new NotSupportedException("This game service does not support assigned targets.");
}
