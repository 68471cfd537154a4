using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Threading.Tasks;

namespace Jallenix.ViewModels.Games;

/// <summary>
/// A stable answer choice in a learner's session. The visible opacity changes
/// between rounds; the choice object and text do not.
/// </summary>
public sealed partial class FastFlashChoiceViewModel : ObservableObject
{
    [ObservableProperty]
    private bool _isVisible = true;

    public FastFlashChoiceViewModel(
        string stableKey,
        string displayText,
        Func<string, Task> select)
    {
        StableKey = stableKey;
        DisplayText = displayText;
        // The command passes StableKey, not DisplayText, to the select callback.
        SelectCommand = new AsyncRelayCommand(
            () => select(StableKey));
    }

    public string StableKey { get; }

    public string DisplayText { get; }

    public IAsyncRelayCommand SelectCommand { get; }

    public double DisplayOpacity => IsVisible ? 1d : 0d;

    /// <summary>
    /// DisplayOpacity has no backing field, so its change is raised here whenever IsVisible
    /// changes.
    /// </summary>
    partial void OnIsVisibleChanged(bool value) =>
        OnPropertyChanged(nameof(DisplayOpacity));
}
