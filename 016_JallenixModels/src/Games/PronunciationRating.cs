/*
 * Pronunciation outcomes, plus NotEnoughData when no rating can be given.
 */
namespace Jallenix.Models.Games;

public enum PronunciationRating
{
    Good,
    Close,
    Different,
    NotEnoughData
}
