/*
 * Exposes a single read-write boolean preference for dictionary animations.
 */
namespace Jallenix.Interface.Platform.Preferences;

public interface IDisplayPreferences
{
   bool HideDictionaryAnimations { get; set; }
}
