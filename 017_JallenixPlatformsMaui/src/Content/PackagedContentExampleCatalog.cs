/*
 * Loads the packaged examples JSON array once and answers lookups by stable key from the cached
 * dictionary. The first caller reads and parses the file under a semaphore. Later callers return
 * the cached dictionary without waiting on the lock.
 */
using System.Text.Json;
using Jallenix.Interface.Platform.Storage;
using Jallenix.Interface.Content;

using Jallenix.Models.Content;

namespace Jallenix.Platforms.Maui.Content;

public sealed class PackagedContentExampleCatalog(IApplicationStorage storage) : IContentExampleCatalog
{
    private const string ResourcePath = "ContentExamples/examples.json";
    private readonly SemaphoreSlim _loadGate = new(1, 1);

    private IReadOnlyDictionary<string, ContentExample>? _examples;

    public async Task<ContentExample?> GetExampleAsync(string contentItemStableKey, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(contentItemStableKey);

        return (await GetExamplesAsync(cancellationToken)).GetValueOrDefault(contentItemStableKey);
    }

    private async Task<IReadOnlyDictionary<string, ContentExample>> GetExamplesAsync(CancellationToken ct)
    {
        if (_examples is not null)
        {
            return _examples;
        }

        // The second null check makes callers that queued behind the first load reuse its result
        // instead of reading the file again. If reading or parsing throws, _examples stays null,
        // so the next call tries again.
        await _loadGate.WaitAsync(ct);
        try
        {
            if (_examples is not null)
            {
                return _examples;
            }

            await using var stream = await storage.OpenPackagedFileAsync(ResourcePath, ct);
            // A JSON null deserializes to null and is replaced by an empty array, which gives an
            // empty catalog.
            var examples = await JsonSerializer.DeserializeAsync<ContentExample[]>(stream, new JsonSerializerOptions { PropertyNameCaseInsensitive = true }, ct)
                ?? [];

            // ToDictionary throws if two examples share a stable key, so the load fails and
            // nothing is cached.
            _examples = examples.ToDictionary(example => example.ContentItemStableKey, StringComparer.Ordinal);
            return _examples;
        }
        finally
        {
            _loadGate.Release();
        }
    }
}
