/*
 * Decides whether this install belongs to an authorized alpha tester, using a JSON cache file plus
 * a POST to a registration endpoint. CheckAsync runs one check at a time: it loads the cache,
 * settles which email to use, and answers from the cache while the last authorization is fresh.
 * Otherwise it asks the service and stores the outcome through ApplyResponseAsync. If the request
 * fails, it falls back to the cache within an offline grace window. Every returned status passes
 * through Complete, which stores it in Current.
 */
namespace Jallenix.Access;

using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Jallenix.Interface.Platform.Storage;

public sealed class AlphaTesterAccessConfig
{
    public required Uri EndpointUri { get; init; }
    public required string BuildKey { get; init; }
    public required string Platform { get; init; }
    /// <summary>
    /// RefreshInterval is how long a cached authorization is trusted without contacting the
    /// service. MaximumOfflineAge is the longer limit that applies only when the service cannot be
    /// reached.
    /// </summary>
    public TimeSpan RefreshInterval { get; init; } = TimeSpan.FromDays(7);
    public TimeSpan MaximumOfflineAge { get; init; } = TimeSpan.FromDays(14);
    public string CacheFileName { get; init; } = "alpha-tester-identity.json";
}

public sealed class AlphaTesterAccessService(
    HttpClient httpClient,
    IApplicationStorage storage,
    AlphaTesterAccessConfig config,
    TimeProvider timeProvider,
    ILogger<AlphaTesterAccessService>? logger = null) : IAlphaTesterAccessService
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading, so both the cache file and
    /// the HTTP bodies use lowerCamel JSON.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _http = httpClient;
    private readonly IApplicationStorage _storage = storage;
    private readonly AlphaTesterAccessConfig _config = config;
    private readonly TimeProvider _timeProvider = timeProvider;
    /// <summary>
    /// Allows one CheckAsync at a time, so two concurrent checks cannot interleave cache reads and
    /// writes.
    /// </summary>
    private readonly SemaphoreSlim _checkLock = new(1, 1);
    private readonly ILogger<AlphaTesterAccessService> _logger = logger ?? NullLogger<AlphaTesterAccessService>.Instance;
    /// <summary>
    /// Until the first check completes, Current reports that an email is needed.
    /// </summary>
    private AlphaTesterAccessStatus _current = new(
        AlphaTesterAccessState.NeedsEmail,
        "Enter the email address used for the JallenixQuest alpha signup.",
        null, null, string.Empty, null, null);

    public AlphaTesterAccessStatus Current => _current;

    private sealed record TesterCache(
        string? Email,
        string? TesterId,
        string DeviceId,
        bool Authorized,
        DateTimeOffset? LastAuthorizedUtc,
        DateTimeOffset GreatestObservedUtc,
        string? SignupUrl)
    {
        /// <summary>
        /// A fresh cache gets a new random DeviceId, so a missing or unreadable cache file means a
        /// new device identity. MinValue marks that no time has been observed yet.
        /// </summary>
        public static TesterCache New() => new(null, null, Guid.NewGuid().ToString(), false, null, DateTimeOffset.MinValue, null);
    }

    private sealed class AccessResponse
    {
        /// <summary>
        /// Defaults to empty when the field is absent, which ApplyResponseAsync maps to
        /// Unavailable.
        /// </summary>
        public string Status { get; init; } = string.Empty;
        public string? TesterId { get; init; }
        public string? Message { get; init; }
        public string? SignupUrl { get; init; }
    }

    private sealed record AccessRequest(
        string Email,
        string? TesterId,
        string DeviceId,
        string Platform,
        string Build);

    public async Task<AlphaTesterAccessStatus> CheckAsync(string? email = null, bool forceRefresh = false, CancellationToken cancellationToken = default)
    {
        // This wait is outside the try, so cancelling it throws to the caller and does not release
        // a lock that was never taken.
        await _checkLock.WaitAsync(cancellationToken);
        try
        {
            var checkedUtc = _timeProvider.GetUtcNow();
            var cache = await ReadCacheAsync(cancellationToken) ?? TesterCache.New();
            // An explicit email wins over the cached one. A null or blank argument reuses the
            // cached email.
            var normalizedEmail = NormalizeEmail(email) ?? cache.Email;
            _logger.LogInformation(
                "Starting alpha tester authorization. Email supplied={HasEmail}, cached email={HasCachedEmail}, cached tester identity present={HasCachedTesterIdentity}, cached authorized={CachedAuthorized}, lastAuthorizedUtc={LastAuthorizedUtc}, forceRefresh={ForceRefresh}, refreshInterval={RefreshInterval}, offlineGrace={OfflineGrace}.",
                !string.IsNullOrWhiteSpace(normalizedEmail),
                !string.IsNullOrWhiteSpace(cache.Email),
                !string.IsNullOrWhiteSpace(cache.TesterId),
                cache.Authorized,
                cache.LastAuthorizedUtc,
                forceRefresh,
                _config.RefreshInterval,
                _config.MaximumOfflineAge);
            // Keeps the latest time ever seen. For example, a cached 10:00 and a current 09:00
            // keeps 10:00, while MinValue is simply replaced by the current time.
            var previousUtc = cache.GreatestObservedUtc == DateTimeOffset.MinValue
                ? checkedUtc
                : cache.GreatestObservedUtc > checkedUtc ? cache.GreatestObservedUtc : checkedUtc;
            cache = cache with { GreatestObservedUtc = previousUtc };

            if (string.IsNullOrWhiteSpace(normalizedEmail))
            {
                // The cache is written even without an email, so the DeviceId and observed time
                // persist.
                await WriteCacheAsync(cache, cancellationToken);
                return Complete(Status(AlphaTesterAccessState.NeedsEmail, "Enter the email address used for the JallenixQuest alpha signup.", cache), "local-email-required");
            }

            // A different email drops the old tester identity and authorization, so one signup's
            // approval is never reused for another.
            if (!string.Equals(cache.Email, normalizedEmail, StringComparison.Ordinal))
            {
                cache = cache with { Email = normalizedEmail, TesterId = null, Authorized = false, LastAuthorizedUtc = null };
                await WriteCacheAsync(cache, cancellationToken);
            }

            // A missing authorization time becomes MaxValue, which can never pass the freshness
            // test. For example, with authorization 3 days ago and a 7-day interval, the check
            // returns from the cache.
            var refreshAge = cache.LastAuthorizedUtc is null ? TimeSpan.MaxValue : checkedUtc - cache.LastAuthorizedUtc.Value;
            if (!forceRefresh && cache.Authorized && refreshAge <= _config.RefreshInterval)
            {
                return Complete(Authorized(cache), "local-refresh-cache");
            }

            try
            {
                _logger.LogInformation("Sending alpha tester authorization request to the registration service. Endpoint={Endpoint}, platform={Platform}, tester identity present={HasTesterIdentity}.", _config.EndpointUri.GetLeftPart(UriPartial.Path), _config.Platform, !string.IsNullOrWhiteSpace(cache.TesterId));
                // At this point cache.Email equals normalizedEmail, so the fallback is never null.
                var request = new AccessRequest(NormalizeEmail(email) ?? cache.Email!, cache.TesterId, cache.DeviceId, _config.Platform, _config.BuildKey);
                using var response = await _http.PostAsJsonAsync(_config.EndpointUri, request, JsonOptions, cancellationToken);
                _logger.LogInformation("Alpha tester authorization HTTP response received: status={StatusCode}, reason={ReasonPhrase}, contentType={ContentType}, isSuccess={IsSuccess}.", (int)response.StatusCode, response.ReasonPhrase, response.Content.Headers.ContentType?.MediaType, response.IsSuccessStatusCode);
                if (!response.IsSuccessStatusCode)
                {
                    _logger.LogWarning("Alpha tester authorization HTTP request failed. Status={StatusCode}, reason={ReasonPhrase}.", (int)response.StatusCode, response.ReasonPhrase);
                    // Thrown so that non-success codes take the same offline-fallback path as
                    // network errors.
                    throw new HttpRequestException($"Alpha registration service returned HTTP {(int)response.StatusCode}.");
                }

                var result = await response.Content.ReadFromJsonAsync<AccessResponse>(JsonOptions, cancellationToken) ?? throw new JsonException("Alpha tester registration response is empty.");
                _logger.LogInformation("Alpha tester authorization response parsed: status={ResultStatus}, tester identity present={ResponseHasTesterIdentity}, message present={ResponseHasMessage}, signup URL present={ResponseHasSignupUrl}.", result.Status, !string.IsNullOrWhiteSpace(result.TesterId), !string.IsNullOrWhiteSpace(result.Message), !string.IsNullOrWhiteSpace(result.SignupUrl));

                return await ApplyResponseAsync(result, cache, checkedUtc, cancellationToken);
            }
            catch (Exception exception) when (exception is HttpRequestException or JsonException or OperationCanceledException or NotSupportedException or UriFormatException or TaskCanceledException)
            {
                _logger.LogWarning(exception, "Alpha tester authorization service request failed with {ExceptionType}. Last authorized UTC={LastAuthorizedUtc}, offline grace={OfflineGrace}.", exception.GetType().Name, cache.LastAuthorizedUtc, _config.MaximumOfflineAge);
                // Offline grace is measured from the last successful authorization. With a 14-day
                // limit, a 10-day-old authorization still passes, while a 15-day-old one returns
                // Unavailable. The cache file is not rewritten on this path.
                if (cache.Authorized && cache.LastAuthorizedUtc is { } lastUtc && checkedUtc - lastUtc <= _config.MaximumOfflineAge)
                {
                    return Complete(Authorized(cache), "stale-authorized-cache");
                }

                return Complete(Status(AlphaTesterAccessState.Unavailable, "The alpha registration service could not verify this signup.", cache), "service-unavailable");
            }
        }
        finally
        {
            _checkLock.Release();
        }
    }

    /// <summary>
    /// Single exit point: it records the status as Current and logs failures at Warning level.
    /// </summary>
    private AlphaTesterAccessStatus Complete(AlphaTesterAccessStatus status, string source)
    {
        _current = status;
        _logger.Log(
            status.IsAuthorized ? LogLevel.Information : LogLevel.Warning,
            "Alpha tester authorization result: state={State}, authorized={Authorized}, source={Source}, tester identity present={HasTesterIdentity}, lastAuthorizedUtc={LastAuthorizedUtc}, message={Message}.",
            status.State,
            status.IsAuthorized,
            source,
            !string.IsNullOrWhiteSpace(status.TesterId),
            status.LastAuthorizedUtc,
            status.Message);
        return status;
    }

    private async Task<AlphaTesterAccessStatus> ApplyResponseAsync(AccessResponse response, TesterCache cache, DateTimeOffset checkedUtc, CancellationToken cancellationToken)
    {
        // An "authorized" reply without a TesterId, or any unknown status text, is treated as
        // Unavailable.
        var state = response.Status switch
        {
            "authorized" when !string.IsNullOrWhiteSpace(response.TesterId) => AlphaTesterAccessState.Authorized,
            "signup-required" => AlphaTesterAccessState.SignupRequired,
            "pending-approval" => AlphaTesterAccessState.PendingApproval,
            "revoked" => AlphaTesterAccessState.Revoked,
            "identity-mismatch" => AlphaTesterAccessState.IdentityMismatch,
            _ => AlphaTesterAccessState.Unavailable,
        };
        // A non-authorized answer clears the Authorized flag but keeps the previous TesterId and
        // LastAuthorizedUtc. SignupUrl is always replaced, even with null.
        var updated = cache with
        {
            TesterId = state == AlphaTesterAccessState.Authorized ? response.TesterId : cache.TesterId,
            Authorized = state == AlphaTesterAccessState.Authorized,
            LastAuthorizedUtc = state == AlphaTesterAccessState.Authorized ? checkedUtc : cache.LastAuthorizedUtc,
            SignupUrl = response.SignupUrl,
        };
        await WriteCacheAsync(updated, cancellationToken);
        return state == AlphaTesterAccessState.Authorized
            ? Authorized(updated)
            : Status(state, response.Message ?? DefaultMessage(state), updated);
    }

    private static string DefaultMessage(AlphaTesterAccessState state) => state switch
    {
        AlphaTesterAccessState.SignupRequired => "This email has not signed up for the JallenixQuest alpha.",
        AlphaTesterAccessState.PendingApproval => "Your alpha signup is waiting for approval.",
        AlphaTesterAccessState.Revoked => "Access for this alpha tester has been disabled.",
        AlphaTesterAccessState.IdentityMismatch => "The saved tester identity does not match this signup.",
        _ => "The alpha registration service could not verify this signup.",
    };

    private static AlphaTesterAccessStatus Authorized(TesterCache cache)
        => Status(AlphaTesterAccessState.Authorized, string.Empty, cache);

    /// <summary>
    /// A SignupUrl that is not a valid absolute URI is reported as null rather than failing.
    /// </summary>
    private static AlphaTesterAccessStatus Status(AlphaTesterAccessState state, string message, TesterCache cache)
        => new(state, message, cache.Email, cache.TesterId, cache.DeviceId, Uri.TryCreate(cache.SignupUrl, UriKind.Absolute, out var uri) ? uri : null, cache.LastAuthorizedUtc);

    private string CachePath => Path.Combine(_storage.AppDataDirectory, _config.CacheFileName);

    private async Task<TesterCache?> ReadCacheAsync(CancellationToken cancellationToken)
    {
        try
        {
            // A missing file, malformed JSON or an I/O error all yield null, which the caller
            // treats as a fresh cache. Other exceptions, such as access denied, propagate.
            if (!File.Exists(CachePath)) return null;
            await using var stream = File.OpenRead(CachePath);
            return await JsonSerializer.DeserializeAsync<TesterCache>(stream, JsonOptions, cancellationToken);
        }
        catch (JsonException)
        {
            return null;
        }
        catch (IOException)
        {
            return null;
        }
    }

    private async Task WriteCacheAsync(TesterCache cache, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(_storage.AppDataDirectory);
        // Writing to a temporary file and then moving it over the target means a partially written
        // file never replaces the previous cache.
        var temporaryPath = CachePath + ".tmp";
        // The stream must be closed by this using block before File.Move runs.
        await using (var stream = File.Create(temporaryPath))
            await JsonSerializer.SerializeAsync(stream, cache, JsonOptions, cancellationToken);
        File.Move(temporaryPath, CachePath, overwrite: true);
    }

    private static string? NormalizeEmail(string? email)
    {
        var value = email?.Trim().ToLowerInvariant();
        return string.IsNullOrWhiteSpace(value) ? null : value;
    }
}
