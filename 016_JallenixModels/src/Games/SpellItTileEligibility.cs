namespace Jallenix.Models.Games;

/// <summary>
/// Equality compares the collection reference, so equal code sets may differ.
/// </summary>
public sealed record SpellItTileEligibility(IReadOnlyCollection<string> AllowedFeatureCodes)
{
    /// <summary>
    /// Allows every spelling feature: basic, small, voiced and semi-voiced forms.
    /// </summary>
    public static SpellItTileEligibility Any { get; } = new(["basic", "small-form", "voiced-form", "semi-voiced-form"]);
}
