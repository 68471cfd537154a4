using Jallenix.Interface.Data.Learning;
using Jallenix.Interface.Learning;
using Jallenix.Models.Learning;

namespace Jallenix.Learning;

/// <summary>
/// The current learner is the local profile, read afresh on every call so a restored database's
/// profile is picked up.
/// </summary>
public sealed class CurrentLearnerService(ILearnerProfileRepository profiles) : ICurrentLearnerService
{
    public Task<LearnerProfile> GetCurrentAsync(CancellationToken cancellationToken) =>
        profiles.GetOrCreateLocalProfileAsync(cancellationToken);
}
