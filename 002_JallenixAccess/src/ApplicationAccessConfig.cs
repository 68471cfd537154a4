/*
 * Holds settings for application access checks: the policy endpoint, build key, refresh interval,
 * offline limit and cache file name.
 */
namespace Jallenix.Access;

using System.Text.Json;
using Jallenix.Interface.Platform.Storage;

public sealed class ApplicationAccessConfig
{
    public required Uri PolicyUri { get; init; }
    public required string BuildKey { get; init; }
    public TimeSpan RefreshInterval { get; init; } = TimeSpan.FromDays(7);
    public TimeSpan MaximumOfflineAge { get; init; } = TimeSpan.FromDays(14);
    public string CacheFileName { get; init; } = "access-authorization.json";
}
