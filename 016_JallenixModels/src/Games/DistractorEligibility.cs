namespace Jallenix.Models.Games;

/// <summary>
/// A value type, so the default excludes small kana forms.
/// </summary>
public readonly record struct DistractorEligibility(bool IncludeSmallForms);
