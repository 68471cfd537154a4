/*
 * Declares per-learner storage of example text, keyed by profile id and content item stable key.
 * Reads may yield null.
 */
namespace Jallenix.Interface.Data.Learning;

public interface ILearnerExampleRepository
{
    Task<string?> GetAsync(
        Guid learnerProfileId,
        string contentItemStableKey,
        CancellationToken cancellationToken);

    Task SaveAsync(
        Guid learnerProfileId,
        string contentItemStableKey,
        string text,
        CancellationToken cancellationToken);
}
