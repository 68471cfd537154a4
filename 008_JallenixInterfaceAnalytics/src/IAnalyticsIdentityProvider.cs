/*
 * Contract that returns the current device and tester identity as a single AnalyticsIdentity
 * record.
 */
namespace Jallenix.Interface.Analytics
{
    public interface IAnalyticsIdentityProvider
    {
        AnalyticsIdentity GetCurrent();
    }
}
