/*
 * Holds the editable state of one quest card: the chosen option, which is a set of skills, and
 * whether the quest is active. Each skill checkbox calls back into SelectAsync, which maps the
 * checked skills to exactly one option. The change is shown right away, then saved through the
 * injected delegate and reverted if the save throws. ApplySelection raises a flag while it sets
 * checkboxes itself, so SelectAsync ignores those echoes. ApplyProgress fills progress data per
 * skill and per option from a progress snapshot.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Jallenix.Models.Quests;

namespace Jallenix.ViewModels.Quests;

public sealed partial class QuestCardViewModel : ObservableObject
{
    private readonly Func<QuestCardViewModel, string, bool, Task> _persist;
    private readonly IReadOnlyList<QuestOption> _options;
    /// <summary>
    /// True only while ApplySelection is updating checkboxes; SelectAsync returns early during that
    /// time.
    /// </summary>
    private bool _applyingSelection;

    [ObservableProperty]
    private string _selectedOptionCode;

    [ObservableProperty]
    private bool _isActive;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanEdit))]
    private bool _isSaving;

    [ObservableProperty]
    private string? _errorMessage;

    [ObservableProperty]
    private IReadOnlyList<QuestSkillProgressViewModel> _skillProgress = [];

    public QuestCardViewModel(
        string stableKey,
        string title,
        string description,
        IReadOnlyList<QuestOption> options,
        string selectedOptionCode,
        bool isActive,
        Func<QuestCardViewModel, string, bool, Task> persist)
    {
        StableKey = stableKey;
        Title = title;
        Description = description;
        _selectedOptionCode = selectedOptionCode;
        _isActive = isActive;
        _persist = persist;
        _options = options;
        // Single throws if selectedOptionCode matches no option or more than one.
        var selectedSkills = options.Single(x => x.Code == selectedOptionCode).SkillCodes;
        // Creates one checkbox per distinct skill across all options, compared ordinally and kept
        // in first-seen order; a box starts checked when its skill belongs to the selected option.
        Skills = options.SelectMany(x => x.SkillCodes)
            .Distinct(StringComparer.Ordinal)
            .Select(skill => new QuestSkillSelectionViewModel(
                skill,
                selectedSkills.Contains(skill),
                SelectAsync))
            .ToArray();
    }

    public string StableKey { get; }
    public string Title { get; }
    public string Description { get; }
    public IReadOnlyList<QuestSkillSelectionViewModel> Skills { get; }
    public bool HasDescription => !string.IsNullOrWhiteSpace(Description);
    public bool ShowSkills => Skills.Count > 0;
    public bool CanEdit => !IsSaving;
    /// <summary>
    /// Progress is hidden for this one stable key only.
    /// </summary>
    public bool ShowProgress => StableKey != "system:retain-knowledge";

    public void ApplyProgress(QuestProgress progress)
    {
        // ToDictionary throws if the snapshot lists the same option code twice.
        var options = progress.Options.ToDictionary(x => x.OptionCode, StringComparer.Ordinal);
        foreach (var skill in Skills)
        {
            // A skill gets option progress only from an option made of that single skill, so a
            // skill that appears only in multi-skill options is left unchanged.
            var option = _options.FirstOrDefault(x => x.SkillCodes.Count == 1 &&
                                                     x.SkillCodes[0] == skill.SkillCode);
            if (option is not null &&
                options.TryGetValue(option.Code, out var optionProgress))
            {
                skill.ApplyProgress(optionProgress);
            }
        }

        SkillProgress = progress.Skills.Select(skill =>
        {
            // A skill with zero items gets 0 instead of dividing by zero; 3 of 4 mastered gives
            // 0.75, shown with no decimals, such as "75%" in en-US.
            var ratio = skill.TotalItems == 0
                ? 0
                : (double)skill.MasteredItems / skill.TotalItems;
            return new QuestSkillProgressViewModel(
                CultureInfo.CurrentCulture.TextInfo.ToTitleCase(skill.SkillCode.Replace('-', ' ')),
                ratio,
                ratio.ToString("P0"),
                $"Mastered: {skill.MasteredItems} of {skill.TotalItems}");
        }).ToArray();
    }

    private async Task SelectAsync(
        QuestSkillSelectionViewModel skill,
        bool isSelected)
    {
        // Skips echoes from ApplySelection, toggles made during a save, and toggles that would not
        // change the box.
        if (_applyingSelection || IsSaving || skill.IsSelected == isSelected)
        {
            return;
        }

        // Builds the proposed set: the toggled skill takes its new value and every other skill
        // keeps its current state.
        var selectedSkills = Skills
            .Where(x => ReferenceEquals(x, skill) ? isSelected : x.IsSelected)
            .Select(x => x.SkillCode)
            .ToHashSet(StringComparer.Ordinal);
        if (selectedSkills.Count == 0)
        {
            ErrorMessage = "Keep at least one skill checked. Use Active to pause this quest.";
            return;
        }

        // Set equality makes the order of an option's skill codes irrelevant; the first matching
        // option wins.
        var option = _options.FirstOrDefault(x => selectedSkills.SetEquals(x.SkillCodes));
        if (option is null)
        {
            ErrorMessage = "This quest does not support that skill selection.";
            return;
        }

        // The old code is kept so a failed save can put it back.
        var previousOption = SelectedOptionCode;
        ApplySelection(option.Code);
        await PersistOrRestoreAsync(previousOption, IsActive);
    }

    public async Task SetActiveAsync(bool isActive)
    {
        if (isActive == IsActive || IsSaving)
        {
            return;
        }

        var previousActive = IsActive;
        // Set before saving so the change shows at once; the old value is kept for rollback.
        IsActive = isActive;
        await PersistOrRestoreAsync(SelectedOptionCode, previousActive);
    }

    private async Task PersistOrRestoreAsync(
        string previousOption,
        bool previousActive)
    {
        // While saving, CanEdit is false and both SelectAsync and SetActiveAsync return early.
        IsSaving = true;
        ErrorMessage = null;
        try
        {
            await _persist(this, SelectedOptionCode, IsActive);
        }
        catch
        {
            // From SetActiveAsync, previousOption is the current option, so only IsActive actually
            // reverts.
            ApplySelection(previousOption);
            IsActive = previousActive;
            ErrorMessage = "Quest changes could not be saved.";
        }
        finally
        {
            IsSaving = false;
        }
    }

    private void ApplySelection(string optionCode)
    {
        _applyingSelection = true;
        try
        {
            SelectedOptionCode = optionCode;
            var selectedSkills = _options.Single(x => x.Code == optionCode).SkillCodes;
            foreach (var skill in Skills)
            {
                skill.IsSelected = selectedSkills.Contains(skill.SkillCode);
            }
        }
        finally
        {
            _applyingSelection = false;
        }
    }
}
