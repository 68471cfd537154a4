/*
 * Three outcomes for an analytics write; default(AnalyticsWriteStatus) is Accepted, value zero.
 */
namespace Jallenix.Models.Analytics;

public enum AnalyticsWriteStatus
{
    Accepted,
    Deferred,
    Failed
}
