/*
 * Immutable record that gathers a grapheme's text, writing system, meanings, readings, components
 * and assets; its equality compares each list member using that list's own Equals.
 */
using Jallenix.Models.Content;

namespace Jallenix.Models.Writing;

public sealed record GraphemeDetails(
    string StableKey,
    string Text,
    WritingSystem WritingSystem,
    IReadOnlyList<string> Meanings,
    IReadOnlyList<GraphemeReading> Readings,
    IReadOnlyList<ReadingTypePresentation> ReadingTypePresentations,
    IReadOnlyList<GraphemeComponent> Components,
    IReadOnlyList<ContentAssetReference> Assets);
