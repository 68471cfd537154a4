/*
 * Immutable analytics event; record equality compares its Properties dictionary by reference.
 */
namespace Jallenix.Models.Analytics;

public sealed record AnalyticsEvent(
    string Name,
    DateTimeOffset OccurredUtc,
    string AnonymousInstallationId,
    IReadOnlyDictionary<string, string> Properties);
