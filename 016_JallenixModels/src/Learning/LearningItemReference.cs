namespace Jallenix.Models.Learning;

/// <summary>
/// A record, so two references to the same stable key are equal.
/// </summary>
public sealed record LearningItemReference(string StableKey);
