/*
 * Wraps one math choice for binding: it copies the value and text, holds the flags the screen sets
 * to mark the correct answer or a wrong pick, and has SelectCommand hand this instance to the
 * screen's handler.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Jallenix.Models.Games;

namespace Jallenix.ViewModels.Games;

/// <summary>
/// One math answer button; SelectCommand passes this choice to the screen's handler.
/// </summary>
public sealed partial class JallenixMathChoiceViewModel : ObservableObject
{
    [ObservableProperty]
    private bool _isCorrectAnswer;

    [ObservableProperty]
    private bool _isIncorrectSelection;

    public JallenixMathChoiceViewModel(JallenixMathChoice choice, Func<JallenixMathChoiceViewModel, Task> select)
    {
        Value = choice.Value;
        DisplayText = choice.DisplayText;
        SelectCommand = new AsyncRelayCommand(() => select(this));
    }

    public int Value { get; }
    public string DisplayText { get; }
    public IAsyncRelayCommand SelectCommand { get; }
}
