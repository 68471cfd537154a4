using Jallenix.Models.Games;

namespace Jallenix.Interface.Games;

public interface IJallenixMatchGameService
{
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
