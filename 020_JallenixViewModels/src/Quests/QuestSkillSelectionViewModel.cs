using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Jallenix.Models.Quests;

namespace Jallenix.ViewModels.Quests;

/// <summary>
/// One skill checkbox on a quest card. The card sets IsSelected; a tap runs ToggleCommand, which
/// asks the card for the change and leaves IsSelected as the card decides.
/// </summary>
public sealed partial class QuestSkillSelectionViewModel : ObservableObject
{
    private readonly Func<QuestSkillSelectionViewModel, bool, Task> _select;

    [ObservableProperty]
    private bool _isSelected;

    [ObservableProperty]
    private string? _progressText;

    [ObservableProperty]
    private double _progressRatio;

    public QuestSkillSelectionViewModel(
        string skillCode,
        bool isSelected,
        Func<QuestSkillSelectionViewModel, bool, Task> select)
    {
        SkillCode = skillCode;
        _isSelected = isSelected;
        _select = select;
    }

    public string SkillCode { get; }

    /// <summary>
    /// "reading" shows as "Reading".
    /// </summary>
    public string DisplayName => CultureInfo.CurrentCulture.TextInfo.ToTitleCase(SkillCode.Replace('-', ' '));

    /// <summary>
    /// Shows how many of the quest's items this skill has introduced.
    /// </summary>
    public void ApplyProgress(QuestOptionProgress progress)
    {
        ProgressRatio = (double)progress.UnlockedRatio;
        ProgressText = $"Introduced: {progress.UnlockedItems} of {progress.TotalItems}";
    }

    /// <summary>
    /// The card reads the old state from IsSelected, so it is asked before anything changes. A
    /// refused change leaves IsSelected as it was, and raising it again makes the checkbox show
    /// that.
    /// </summary>
    [RelayCommand]
    private async Task ToggleAsync()
    {
        await _select(this, !IsSelected);
        OnPropertyChanged(nameof(IsSelected));
    }
}
