/*
 * Asynchronous callback contract that receives only a learner profile id, unlike the evidence
 * handler.
 */
namespace Jallenix.Interface.Learning;

public interface ILearningResultCommittedHandler
{
    Task OnLearningResultCommittedAsync(Guid learnerProfileId, CancellationToken cancellationToken);
}
