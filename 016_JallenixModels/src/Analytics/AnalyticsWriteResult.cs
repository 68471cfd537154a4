/*
 * Immutable outcome of an analytics write; FailureReason is null when omitted.
 */
namespace Jallenix.Models.Analytics;

public sealed record AnalyticsWriteResult(
    AnalyticsWriteStatus Status,
    string? FailureReason = null);
