namespace Jallenix.Models.Dictionary;

/// <summary>
/// Glosses are in the learner language, in their stored order.
/// </summary>
public sealed record WordSenseDetails(
    long Id,
    int SortOrder,
    IReadOnlyList<string> PartOfSpeech,
    IReadOnlyList<string> Glosses);
