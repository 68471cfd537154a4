using System.Net.Http.Json;
using System.Security.Cryptography;
using Jallenix.Interface.Database;
using Jallenix.Interface.Quests;
using Jallenix.Models.Quests;

namespace Jallenix.Quests;

/// <summary>
/// Keeps the local marketplace catalog in step with the HTTPS Function: reads its manifest, and
/// when the manifest names another revision (or a refresh is forced) downloads the snapshot,
/// checks its size and SHA-256 against the manifest and has the database install it. Calls run
/// one at a time.
/// </summary>
public sealed class MarketplaceCatalogService : IMarketplaceCatalogService
{
    // Far above any catalog's size; a manifest announcing more is refused before downloading.
    private const long MaxSnapshotBytes = 64 * 1024 * 1024;

    private readonly HttpClient _http;
    private readonly IMarketplaceDatabaseService _database;
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>
    /// The time provider is taken as AddJallenixMarketplace passes it; no step here reads the clock.
    /// </summary>
    public MarketplaceCatalogService(HttpClient http, IMarketplaceDatabaseService database, TimeProvider timeProvider)
    {
        _http = http;
        _database = database;
    }

    /// <summary>
    /// True when a snapshot of a revision other than the installed one was installed; throws when
    /// the Function can't be reached or the snapshot fails a check, leaving the installed catalog
    /// as it was.
    /// </summary>
    public async Task<bool> RefreshAsync(bool force, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            var manifest = await _http.GetFromJsonAsync<CatalogManifest>("catalog/manifest", cancellationToken)
                ?? throw new InvalidDataException("The catalog manifest is empty.");
            var installed = await _database.GetRevisionAsync(cancellationToken);
            if (installed == manifest.Revision && !force) return false;
            if (manifest.SizeBytes > MaxSnapshotBytes) throw new InvalidDataException("The catalog snapshot is too large.");

            var stagedPath = _database.CreateStagingPath();
            try
            {
                await DownloadAsync(manifest, stagedPath, cancellationToken);
                await _database.InstallAsync(stagedPath, manifest, cancellationToken);
                return installed != manifest.Revision;
            }
            finally
            {
                File.Delete(stagedPath);
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task DownloadAsync(CatalogManifest manifest, string stagedPath, CancellationToken cancellationToken)
    {
        // The name is escaped so it stays one path segment under the Function's base.
        using var response = await _http.GetAsync(
            "catalog/snapshots/" + Uri.EscapeDataString(manifest.SnapshotBlobName),
            HttpCompletionOption.ResponseHeadersRead,
            cancellationToken);
        response.EnsureSuccessStatusCode();
        await using var source = await response.Content.ReadAsStreamAsync(cancellationToken);
        await using var target = File.Create(stagedPath);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = new byte[81920];
        long size = 0;
        int read;
        while ((read = await source.ReadAsync(buffer, cancellationToken)) > 0)
        {
            // Reading stops as soon as the body runs past the manifest's size.
            if ((size += read) > manifest.SizeBytes) break;
            hash.AppendData(buffer, 0, read);
            await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
        }

        if (size != manifest.SizeBytes ||
            !Convert.ToHexString(hash.GetHashAndReset()).Equals(manifest.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The catalog snapshot does not match its manifest's size and SHA-256.");
    }
}
