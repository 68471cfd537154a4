/*
 * Holds one answer choice for a review game, a key and display text, with a command that passes
 * the key to the supplied select callback.
 */
using CommunityToolkit.Mvvm.Input;

namespace Jallenix.ViewModels.Games;

public sealed class JallenixReviewChoiceViewModel
{
    public JallenixReviewChoiceViewModel(
        string stableKey,
        string displayText,
        Func<string, Task> select)
    {
        StableKey = stableKey;
        DisplayText = displayText;
        SelectCommand = new AsyncRelayCommand(() => select(stableKey));
    }

    public string StableKey { get; }
    public string DisplayText { get; }
    public IAsyncRelayCommand SelectCommand { get; }
}
