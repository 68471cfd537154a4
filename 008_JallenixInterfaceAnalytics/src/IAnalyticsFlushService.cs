/*
 * Contract for an asynchronous flush that callers can cancel through a token.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Jallenix.Interface.Analytics
{
    public interface IAnalyticsFlushService
    {
        Task FlushAsync(CancellationToken cancellationToken = default);
    }
}
