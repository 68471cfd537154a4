using Jallenix.Models.Games;

namespace Jallenix.Interface.Games;

public interface IDistractorService
{
    /// <summary>
    /// Returns at most request.Count distractors, strongest first.
    /// </summary>
    Task<IReadOnlyList<DistractorCandidate>> GetDistractorsAsync(DistractorRequest request, CancellationToken cancellationToken);
}
