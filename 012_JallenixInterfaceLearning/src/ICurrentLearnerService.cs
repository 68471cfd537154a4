/*
 * Contract that asynchronously yields a LearnerProfile and accepts a cancellation token.
 */
using Jallenix.Models.Learning;

namespace Jallenix.Interface.Learning;

public interface ICurrentLearnerService
{
    Task<LearnerProfile> GetCurrentAsync(CancellationToken cancellationToken);
}
