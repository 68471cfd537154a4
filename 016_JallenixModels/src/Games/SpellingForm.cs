using System.Collections.Generic;

namespace Jallenix.Models.Games;

/// <summary>
/// A spelling prompt whose tiles belong to the writing system given by
/// <see cref="WritingSystemCode"/>. <see cref="Tiles"/> is the canonical order.
/// </summary>
public sealed record SpellingForm(
    string WritingSystemCode,
    IReadOnlyList<string> Tiles,
    IReadOnlyList<string> LearningItemStableKeys);
