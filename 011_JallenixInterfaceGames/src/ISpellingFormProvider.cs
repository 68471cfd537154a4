using Jallenix.Models.Games;

namespace Jallenix.Interface.Games;

public interface ISpellingFormProvider
{
    /// <summary>
    /// Returns the forms a pronunciation can be spelled in, each as its tiles.
    /// </summary>
    IReadOnlyList<SpellingForm> GetForms(string pronunciationText);

    /// <summary>
    /// With no eligibility, only basic tiles are offered.
    /// </summary>
    IReadOnlyList<string> GetFillerTiles(string writingSystemCode, SpellItTileEligibility? eligibility = null);
}
