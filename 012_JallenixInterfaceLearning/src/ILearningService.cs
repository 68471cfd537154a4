/*
 * Contract for asynchronously recording one LearningEvidence, with no value returned to the
 * caller.
 */
using Jallenix.Models.Learning;

namespace Jallenix.Interface.Learning;

public interface ILearningService
{
    Task RecordResultAsync(LearningEvidence evidence, CancellationToken cancellationToken);
}
