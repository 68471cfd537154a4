/*
 * Presents items by stable key asynchronously, and a null showAnimations means the caller makes no
 * explicit animation choice.
 */
namespace Jallenix.Interface.Platform.Presentation;

public interface IFlashcardPresentationService
{
   Task ShowAsync(
      IReadOnlyCollection<string> learningItemStableKeys,
      CancellationToken cancellationToken = default,
      bool? showAnimations = null);
}
