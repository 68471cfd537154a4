using System.Collections.Generic;

namespace Jallenix.Models.Games;

/// <summary>
/// Provider-agnostic prompt consumed by the speaking workout. This record only carries
/// identity, readings and skill routing.
/// </summary>
public sealed record SpeakingGameItem(
    string StableKey,
    string DisplayText,
    string Reading,
    string Meaning,
    IReadOnlyList<string> AcceptedReadings,
    string SelectionSkillCode);
