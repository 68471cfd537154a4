/*
 * Defines two asynchronous presentation operations: one with no input, and one that takes a
 * collection of stable keys.
 */
namespace Jallenix.Interface.Platform.Presentation;

public interface IGameStudyService
{
    Task ShowPendingIntroductionsAsync(CancellationToken cancellationToken);
    Task ShowCorrectionsAsync(IReadOnlyCollection<string> learningItemStableKeys, CancellationToken cancellationToken);
}
