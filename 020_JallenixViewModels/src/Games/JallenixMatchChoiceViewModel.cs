/*
 * Models one tile in a matching game: fixed text, a pronunciation string and flags, plus
 * observable selected and matched state that drives its colours. Selecting the tile passes the
 * tile itself to an owner-supplied callback, and the command disables once the tile is matched.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Jallenix.ViewModels.Games;

public sealed partial class JallenixMatchChoiceViewModel : ObservableObject
{
    private readonly Func<JallenixMatchChoiceViewModel, Task> _select;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(BackgroundColor))]
    [NotifyPropertyChangedFor(nameof(TextColor))]
    private bool _isSelected;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(BackgroundColor))]
    [NotifyPropertyChangedFor(nameof(TextColor))]
    private bool _isMatched;

    public JallenixMatchChoiceViewModel(
        string stableKey,
        string text,
        string pronunciationText,
        bool isTestingItem,
        bool isListeningPrompt,
        Func<JallenixMatchChoiceViewModel, Task> select)
    {
        StableKey = stableKey;
        Text = text;
        PronunciationText = pronunciationText;
        IsTestingItem = isTestingItem;
        IsListeningPrompt = isListeningPrompt;
        _select = select;
        // The command can run only while IsMatched is false. OnIsMatchedChanged re-raises
        // CanExecuteChanged so that bound controls refresh.
        SelectCommand = new AsyncRelayCommand(SelectAsync, () => !IsMatched);
    }

    public string StableKey { get; }
    public string Text { get; }
    public string PronunciationText { get; }
    public bool IsTestingItem { get; }
    public bool IsListeningPrompt { get; }
    /// <summary>
    /// Listening prompts show a speaker glyph instead of Text.
    /// </summary>
    public string DisplayText => IsListeningPrompt ? "🔊" : Text;
    public IAsyncRelayCommand SelectCommand { get; }
    /// <summary>
    /// Selected and matched tiles get the same highlight. The NotifyPropertyChangedFor attributes
    /// on both fields re-raise this property and TextColor.
    /// </summary>
    public string BackgroundColor => IsSelected || IsMatched ? "#12B76A" : "#F2F4F7";
    public string TextColor => IsSelected || IsMatched ? "#FFFFFF" : "#101828";

    private Task SelectAsync() => _select(this);

    partial void OnIsMatchedChanged(bool value) => SelectCommand.NotifyCanExecuteChanged();
}
