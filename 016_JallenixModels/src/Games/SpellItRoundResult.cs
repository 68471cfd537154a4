/*
 * Immutable outcome of a spelling round: a correctness flag and the correct spelling.
 */
namespace Jallenix.Models.Games;

public sealed record SpellItRoundResult(bool IsCorrect, string CorrectSpelling);
