/*
 * Describes a language's numeral system in one writing system as number forms, each linking a
 * value and text to learning item keys.
 */
using System.Collections.Generic;

namespace Jallenix.Models.Games;

public sealed record NumberForm(
    int Value,
    string Text,
    IReadOnlyList<string> LearningItemStableKeys);

public sealed record NumeralSystem(
    string Code,
    string LanguageCode,
    string WritingSystemCode,
    string DisplayName,
    IReadOnlyList<NumberForm> Numbers);
