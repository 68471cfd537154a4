/*
 * Math practice choice; Mixed is zero, unlike MathOperation's Addition.
 */
namespace Jallenix.Models.Games;

public enum MathPracticeMode
{
    Mixed,
    Addition,
    Subtraction
}
