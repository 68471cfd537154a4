using Jallenix.Interface.Platform.Preferences;
using Microsoft.Maui.Storage;

namespace Jallenix.Platforms.Maui.Preferences;

/// <summary>
/// Game settings kept in the device's preferences: reading and listening are practised and answers
/// are not limited to English until changed. PracticeSkillsChanged is raised when a practice flag
/// takes a new value.
/// </summary>
public sealed class MauiGamePreferences(IPreferences preferences) : IGamePreferences
{
    public event EventHandler? PracticeSkillsChanged;

    public bool PracticeReading
    {
        get => preferences.Get(nameof(PracticeReading), true);
        set => SetPracticeSkill(nameof(PracticeReading), PracticeReading, value);
    }

    public bool PracticeListening
    {
        get => preferences.Get(nameof(PracticeListening), true);
        set => SetPracticeSkill(nameof(PracticeListening), PracticeListening, value);
    }

    public bool EnglishAnswersOnly
    {
        get => preferences.Get(nameof(EnglishAnswersOnly), false);
        set => preferences.Set(nameof(EnglishAnswersOnly), value);
    }

    private void SetPracticeSkill(string key, bool current, bool value)
    {
        if (current == value)
        {
            return;
        }

        preferences.Set(key, value);
        PracticeSkillsChanged?.Invoke(this, EventArgs.Empty);
    }
}
