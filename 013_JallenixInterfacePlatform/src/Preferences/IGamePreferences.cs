/*
 * Holds three read-write boolean preferences and an event that subscribers can use for change
 * notification.
 */
namespace Jallenix.Interface.Platform.Preferences;

public interface IGamePreferences
{
    event EventHandler? PracticeSkillsChanged;

    bool PracticeReading { get; set; }
    bool PracticeListening { get; set; }
    bool EnglishAnswersOnly { get; set; }
}
