using Jallenix.Interface.Platform.Preferences;
using Microsoft.Maui.Storage;

namespace Jallenix.Platforms.Maui.Preferences;

/// <summary>
/// Display settings kept in the device's preferences; animations are shown until hidden.
/// </summary>
public sealed class MauiDisplayPreferences(IPreferences preferences) : IDisplayPreferences
{
    public bool HideDictionaryAnimations
    {
        get => preferences.Get(nameof(HideDictionaryAnimations), false);
        set => preferences.Set(nameof(HideDictionaryAnimations), value);
    }
}
