using Jallenix.App;
using Jallenix.DeviceStandIn;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;

namespace Jallenix.Tests;

/// <summary>
/// The app as MauiProgram composes it, with the device stand-in on a temporary device folder.
/// Settings override the app's settings by their configuration keys, as its environment variables
/// do; configure adds a test's own services, such as a clock it moves by hand, after the stand-in.
/// </summary>
internal sealed class TestApp : IDisposable
{
    private static readonly object SettingsGate = new();
    private readonly Microsoft.Maui.Hosting.MauiApp _app;

    public TestApp(IReadOnlyDictionary<string, string>? settings = null, Action<IServiceCollection>? configure = null)
    {
        DeviceDirectory = Directory.CreateTempSubdirectory("jallenix-device-").FullName;
        Microsoft.Maui.Hosting.MauiAppBuilder builder;
        // The environment is the process's, so apps that override settings are built one at a time.
        lock (SettingsGate)
        {
            var names = (settings ?? new Dictionary<string, string>()).Select(setting => ("JALLENIX_" + setting.Key.Replace(":", "__"), setting.Value)).ToArray();
            foreach (var (name, value) in names)
                Environment.SetEnvironmentVariable(name, value);
            builder = MauiProgram.CreateBuilder();
            foreach (var (name, _) in names)
                Environment.SetEnvironmentVariable(name, null);
        }

        builder.Services.AddDeviceStandIn(DeviceDirectory);
        configure?.Invoke(builder.Services);
        Registrations = [.. builder.Services];
        _app = builder.Build();
    }

    public string DeviceDirectory { get; }

    public IServiceProvider Services => _app.Services;

    public IReadOnlyList<ServiceDescriptor> Registrations { get; }

    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    public void Dispose()
    {
        _app.Dispose();
        SqliteConnection.ClearAllPools();
        // Background queue refills and quest maintenance may still hold a database file for a
        // moment, or write it again just after the folder is gone.
        for (var attempt = 0; attempt < 50 && Directory.Exists(DeviceDirectory); attempt++)
        {
            try
            {
                Directory.Delete(DeviceDirectory, recursive: true);
            }
            catch (IOException)
            {
            }

            Thread.Sleep(100);
        }
    }
}
