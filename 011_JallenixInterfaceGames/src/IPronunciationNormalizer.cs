/*
 * Turns pronunciation text into a single normalized string form.
 */
namespace Jallenix.Interface.Games;

public interface IPronunciationNormalizer
{
    string Normalize(string pronunciationText);
}
