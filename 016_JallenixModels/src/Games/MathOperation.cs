/*
 * The two arithmetic operations a math exercise can use.
 */
namespace Jallenix.Models.Games;

public enum MathOperation
{
    Addition,
    Subtraction
}
