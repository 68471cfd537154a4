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
        await using (var source = await response.Content.ReadAsStreamAsync(cancellationToken))
        await using (var target = File.Create(stagedPath))
            await source.CopyToAsync(target, cancellationToken);

        await using var staged = File.OpenRead(stagedPath);
        if (staged.Length != manifest.SizeBytes ||
            !Convert.ToHexString(await SHA256.HashDataAsync(staged, cancellationToken)).Equals(manifest.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The catalog snapshot does not match its manifest's size and SHA-256.");
    }
}
