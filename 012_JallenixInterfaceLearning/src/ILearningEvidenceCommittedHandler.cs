/*
 * Asynchronous callback contract that receives one LearningEvidence and a cancellation token.
 */
using Jallenix.Models.Learning;

namespace Jallenix.Interface.Learning;

public interface ILearningEvidenceCommittedHandler
{
    Task OnLearningEvidenceCommittedAsync(LearningEvidence evidence, CancellationToken cancellationToken);
}
