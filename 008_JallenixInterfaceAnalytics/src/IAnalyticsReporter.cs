/*
 * Contract for asynchronously sending analytics events and learning progress summaries, each call
 * yielding an AnalyticsWriteResult.
 */
using System.Threading;
using System.Threading.Tasks;
using Jallenix.Models.Analytics;

namespace Jallenix.Interface.Analytics
{
    public interface IAnalyticsReporter
    {
        Task<AnalyticsWriteResult> ReportEventAsync(AnalyticsEvent analyticsEvent, CancellationToken cancellationToken = default);
        /// <summary>
        /// Like the event method, the token defaults to an uncancellable one, so callers may leave
        /// it out.
        /// </summary>
        Task<AnalyticsWriteResult> ReportLearningProgressAsync(LearningProgressSummary summary, CancellationToken cancellationToken = default);
    }
}
