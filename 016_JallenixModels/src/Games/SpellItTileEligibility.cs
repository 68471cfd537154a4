namespace Jallenix.Models.Games;

/// <summary>
/// Equality compares the collection reference, so equal code sets may differ.
/// </summary>
public sealed record SpellItTileEligibility(IReadOnlyCollection<string> AllowedFeatureCodes);
