using Jallenix.Models.Games;

namespace Jallenix.Interface.Games;

public interface IJallenixMathGameService
{
    IReadOnlyList<NumeralSystem> GetNumberSystems(string languageCode);

    JallenixMathRound CreateRound(Guid learnerProfileId, string numeralSystemCode, MathPracticeMode mode);

    /// <summary>
    /// Checks an answer without recording it.
    /// </summary>
    JallenixMathAnswerResult CheckAnswer(JallenixMathRound round, int selectedValue);

    /// <summary>
    /// Checks the answer and records a correct one.
    /// </summary>
    Task<JallenixMathAnswerResult> CompleteRoundAsync(JallenixMathRound round, int selectedValue, CancellationToken cancellationToken);
}
