/*
 * Loads one quest's title, and whether a user created it, by its stable key, then renames or
 * deletes it only if it is user-created. LoadAsync must run first because it stores the key that
 * rename and delete check. Status and error text go to Message, and IsBusy is true while each
 * operation runs.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Jallenix.Interface.Learning;
using Jallenix.Interface.Quests;
using Jallenix.Models.Learning;

namespace Jallenix.ViewModels.Quests;

public sealed partial class QuestSettingsViewModel : ObservableObject
{
    private readonly ICurrentLearnerService _currentLearner;
    private readonly IQuestSettingsService _settings;
    private string? _questStableKey;

    [ObservableProperty]
    private string _title;

    [ObservableProperty]
    private bool _isUserCreated;

    [ObservableProperty]
    private bool _removeLowMasteryItems;

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private string? _message;

    public QuestSettingsViewModel(
        ICurrentLearnerService currentLearner,
        IQuestSettingsService settings)
    {
        _currentLearner = currentLearner;
        _settings = settings;
        _title = string.Empty;
    }

    public async Task LoadAsync(string questStableKey, CancellationToken ct = default)
    {
        // The key is stored even if the quest is not found, and Title and IsUserCreated then keep
        // their old values.
        _questStableKey = questStableKey;
        IsBusy = true;
        try
        {
            var quest = await _settings.GetAsync(questStableKey, ct);
            if (quest is null)
            {
                Message = "Quest not found.";
                return;
            }
            Title = quest.Title;
            IsUserCreated = quest.IsUserCreated;
            Message = quest.IsUserCreated
                ? null
                : "Built-in Quests cannot be renamed or deleted.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task RenameAsync(CancellationToken ct)
    {
        // Does nothing before a load, for built-in quests, or for a blank title.
        if (_questStableKey is null || !IsUserCreated || string.IsNullOrWhiteSpace(Title))
        {
            return;
        }

        IsBusy = true;
        try
        {
            await _settings.RenameAsync(_questStableKey, Title, ct);
            // The service gets the untrimmed title, and the local copy is trimmed only after the
            // call succeeds.
            Title = Title.Trim();
            Message = "Quest renamed.";
        }
        catch (Exception ex)
        {
            // The exception text is shown to the user, and the old title is not restored.
            Message = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    public async Task<bool> DeleteAsync(CancellationToken ct = default)
    {
        if (_questStableKey is null || !IsUserCreated)
        {
            return false;
        }

        IsBusy = true;
        try
        {
            // The current learner is looked up on each delete, and the learner's Id goes to the
            // service together with the RemoveLowMasteryItems choice.
            var learner = await _currentLearner.GetCurrentAsync(ct);
            await _settings.DeleteAsync(
                learner.Id,
                _questStableKey,
                RemoveLowMasteryItems,
                ct);
            // Returns true only when the delete call finished without throwing, and Message is
            // left unchanged.
            return true;
        }
        catch (Exception ex)
        {
            Message = ex.Message;
            return false;
        }
        finally
        {
            IsBusy = false;
        }
    }
}
