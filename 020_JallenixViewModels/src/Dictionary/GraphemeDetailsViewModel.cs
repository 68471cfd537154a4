/*
 * Loads one character's details through the grapheme repository and wraps them in a presentation
 * object for binding, with loading and error state alongside. LoadAsync sets IsLoading for the
 * whole load. The toggle command expands or collapses one reading group.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Jallenix.Interface.Data.Dictionary;
using Jallenix.ViewModels.Dictionary.Presentation;
using Microsoft.Extensions.Logging;

namespace Jallenix.ViewModels.Dictionary;

/// <summary>
/// One character's meanings, reading groups and components, loaded by its grapheme key.
/// </summary>
public partial class GraphemeDetailsViewModel(
    IGraphemeRepository graphemeRepository,
    ILogger<GraphemeDetailsViewModel> logger)
    : ObservableObject
{
    [ObservableProperty]
    public partial bool IsLoading { get; set; }

    [ObservableProperty]
    public partial string? ErrorMessage { get; set; }

    [ObservableProperty]
    public partial GraphemeDetailsPresentation? Grapheme { get; set; }

    /// <summary>
    /// A blank or unknown key shows an error instead; a cancelled load keeps what was shown.
    /// </summary>
    public async Task LoadAsync(string stableKey, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(stableKey))
        {
            ErrorMessage = "Missing character key.";
            Grapheme = null;
            return;
        }

        try
        {
            IsLoading = true;
            // The error is cleared before the request, so a cancelled load keeps the previous
            // character but also loses any earlier error message.
            ErrorMessage = null;
            // The key is trimmed before lookup; a key that is only whitespace was rejected above.
            var details = await graphemeRepository.GetGraphemeDetailsAsync(stableKey.Trim(), cancellationToken);
            // A cancellation that arrives after the repository returns still discards the result.
            cancellationToken.ThrowIfCancellationRequested();
            Grapheme = details is null ? null : new GraphemeDetailsPresentation(details);
            if (details is null)
                ErrorMessage = "Character not found.";
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            // The log records the untrimmed key, while the learner sees only a general message.
            logger.LogError(exception, "Failed to load character details for {StableKey}", stableKey);
            Grapheme = null;
            ErrorMessage = "Language content database could not be loaded.";
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private void ToggleReadingGroup(GraphemeReadingGroupPresentation? group) => group?.Toggle();
}
