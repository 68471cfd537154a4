// Registers the stand-in for the phone in place of the device services MauiProgram registers.
using Jallenix.Platforms.Maui.Pronunciation;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Storage;

namespace Jallenix.DeviceStandIn;

public static class DeviceStandInServiceCollectionExtensions
{
    /// <summary>
    /// Call after the app's own registrations, so that the stand-in takes the device's place. The
    /// device keeps its folders under deviceDirectory; the app package is the app's packaged
    /// Resources/Raw folder beside the running program.
    /// </summary>
    public static IServiceCollection AddDeviceStandIn(this IServiceCollection services, string deviceDirectory)
    {
        var packageDirectory = Path.Combine(AppContext.BaseDirectory, "Resources", "Raw");
        services.AddSingleton<IFileSystem>(new StandInFileSystem(deviceDirectory, packageDirectory));
        services.AddSingleton<IPreferences>(new StandInPreferences());
        services.AddSingleton<IShare>(new StandInShare(deviceDirectory));
        services.AddSingleton<IFilePicker>(new StandInFilePicker(deviceDirectory));
        // The voices stand in at the project's own seam, as MAUI has no public way to make a Locale.
        services.AddSingleton<ITextToSpeechEngine>(new StandInTextToSpeechEngine());
        return services;
    }
}
