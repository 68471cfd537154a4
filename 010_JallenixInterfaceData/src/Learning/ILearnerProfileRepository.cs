/*
 * Declares learner profile access: a local profile fetched or created, lookup by id that may yield
 * null, and recording the last-used time.
 */
using Jallenix.Models.Learning;

namespace Jallenix.Interface.Data.Learning;

public interface ILearnerProfileRepository
{
    Task<LearnerProfile> GetOrCreateLocalProfileAsync(
        CancellationToken cancellationToken);

    Task<LearnerProfile?> GetByIdAsync(
        Guid learnerProfileId,
        CancellationToken cancellationToken);

    Task UpdateLastUsedAsync(
        Guid learnerProfileId,
        DateTimeOffset lastUsedUtc,
        CancellationToken cancellationToken);
}
