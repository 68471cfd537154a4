// Stand-in for the phone's preferences store (MAUI Essentials IPreferences): values are kept in
// memory for the life of the stand-in.
using System.Collections.Concurrent;
using Microsoft.Maui.Storage;

namespace Jallenix.DeviceStandIn;

public sealed class StandInPreferences : IPreferences
{
    private readonly ConcurrentDictionary<(string? SharedName, string Key), object?> _values = new();

    public void Set<T>(string key, T value, string? sharedName = null) => _values[(sharedName, key)] = value;

    public T Get<T>(string key, T defaultValue, string? sharedName = null)
        => _values.TryGetValue((sharedName, key), out var value) ? (T)value! : defaultValue;

    public bool ContainsKey(string key, string? sharedName = null) => throw new NotSupportedException();

    public void Remove(string key, string? sharedName = null) => throw new NotSupportedException();

    public void Clear(string? sharedName = null) => throw new NotSupportedException();
}
