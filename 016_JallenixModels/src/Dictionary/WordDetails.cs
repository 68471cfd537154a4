using Jallenix.Models.Writing;

namespace Jallenix.Models.Dictionary;

/// <summary>
/// The alternate lists leave out the primary form and reading; Graphemes holds the kanji of the
/// selected form in order.
/// </summary>
public sealed record WordDetails(
    string StableKey,
    string PrimaryForm,
    string PrimaryReading,
    IReadOnlyList<string> AlternateForms,
    IReadOnlyList<string> AlternateReadings,
    IReadOnlyList<WordSenseDetails> Senses,
    IReadOnlyList<GraphemeDetails> Graphemes);
