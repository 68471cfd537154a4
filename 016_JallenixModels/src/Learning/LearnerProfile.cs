/*
 * Immutable learner profile holding target and explanation language codes and UTC timestamps.
 */
namespace Jallenix.Models.Learning;

public sealed record LearnerProfile(
    Guid Id,
    string TargetLanguageCode,
    string ExplanationLanguageCode,
    DateTimeOffset CreatedUtc,
    DateTimeOffset LastUsedUtc);
