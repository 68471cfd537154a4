/*
 * Default members let an implementer skip resetting the session, ignore the English-answer flag
 * and reject assigned targets, so it only has to supply the skill-code round it needs.
 */
using Jallenix.Models.Games;

namespace Jallenix.Interface.Games;

public partial interface IFastFlashGameService
{
    /// <summary>
    /// The default does nothing, so an implementer that keeps no session state need not override
    /// it.
    /// </summary>
    void ResetSession() { }

    /// <summary>
    /// The default ignores englishLexemeAnswersOnly and forwards to the overload without it, so the
    /// flag only takes effect where an implementer overrides this.
    /// </summary>
    Task<FastFlashRound> CreateRoundAsync(
        Guid learnerProfileId,
        IReadOnlyCollection<string> skillCodes,
        bool englishLexemeAnswersOnly,
        CancellationToken cancellationToken)
        => CreateRoundAsync(learnerProfileId, skillCodes, cancellationToken);

    /// <summary>
    /// The default throws NotSupportedException, so only pass a target to services that override
    /// this.
    /// </summary>
    Task<FastFlashRound> CreateRoundAsync(
        Guid learnerProfileId,
        GameTestTarget target,
        bool englishLexemeAnswersOnly,
        CancellationToken cancellationToken)
        => throw new NotSupportedException("This game service does not support assigned targets.");
}
