using Jallenix.Models.Games;

namespace Jallenix.Interface.Games;

public interface IJallenixMatchGameService
{
    Task<JallenixMatchRound?> CreateRoundAsync(Guid learnerProfileId, IReadOnlyCollection<string> skillCodes, bool englishAnswersOnly, CancellationToken cancellationToken);

    /// <summary>
    /// The items a round for one skill would test, without building the round.
    /// </summary>
    Task<IReadOnlyList<Models.Quests.PracticeCandidate>> SelectCandidatesAsync(Guid learnerProfileId, string skillCode, bool englishAnswersOnly, CancellationToken cancellationToken);

    /// <summary>
    /// Scores one pair attempt without recording it.
    /// </summary>
    Task<JallenixMatchAttemptResult> RecordAttemptAsync(JallenixMatchRound round, string testingItemStableKey, string definitionItemStableKey, int unmatchedItemCount, CancellationToken cancellationToken);

    /// <summary>
    /// Records every attempt and returns the net award.
    /// </summary>
    Task<decimal> CompleteRoundAsync(JallenixMatchRound round, IReadOnlyList<JallenixMatchRecordedAttempt> attempts, bool doubleMasteryAwards, CancellationToken cancellationToken);

    /// <summary>
    /// Default throws NotSupportedException; implementers must override it to accept assigned
    /// targets.
    /// </summary>
    Task<JallenixMatchRound> CreateRoundAsync(
        Guid learnerProfileId,
        IReadOnlyList<GameTestTarget> targets,
        bool englishAnswersOnly,
        CancellationToken cancellationToken)
        => throw new NotSupportedException("This game service does not support assigned targets.");
}
