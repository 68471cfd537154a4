/*
 * Supplies the numeral systems that the games can use.
 */
using Jallenix.Models.Games;

namespace Jallenix.Interface.Games;

public interface INumeralSystemProvider
{
    IReadOnlyList<NumeralSystem> GetSystems();
}
