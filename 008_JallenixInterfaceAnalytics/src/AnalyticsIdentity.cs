/*
 * Immutable record that pairs a device identifier with a tester identifier and compares by value.
 */
namespace Jallenix.Interface.Analytics
{
    public sealed record AnalyticsIdentity(string DeviceId, string TesterId);
}
