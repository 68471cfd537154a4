/*
 * Runs the marketplace shop against a local HTTPS catalog stub, starting a fresh stub and app for
 * each test. Each test loads or refreshes the shop view model and checks its cards, filters,
 * paging, offline fallback and snapshot installation. A module initializer first makes the stub's
 * self-made certificate trusted in this process, so the app's TLS connections to the stub succeed.
 * The stub keeps its files in a per-test temporary directory, which the snapshot test also uses
 * for copied and hand-built databases.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using Jallenix.Interface.Database;
using Jallenix.Interface.Quests;
using Jallenix.MarketplaceFunction;
using Jallenix.Models.Quests;
using Jallenix.ViewModels.Quests;
using Microsoft.Data.Sqlite;

namespace Jallenix.Tests;

/// <summary>
/// The certificate of the loopback HTTPS stubs, trusted by this process only. .NET on Linux reads
/// SSL_CERT_FILE from the native environment when it builds its first certificate chain, so it is
/// set through libc when this assembly loads, before any TLS; Environment.SetEnvironmentVariable
/// would not reach it.
/// </summary>
internal static class LoopbackCertificate
{
    /// <summary>
    /// Created once per process, and the same instance is both written to the trust file and handed
    /// to every stub, so the served certificate always matches the trusted one.
    /// </summary>
    public static X509Certificate2 Certificate { get; } = CatalogFunction.CreateCertificate();

    [ModuleInitializer]
    internal static void Trust()
    {
        var directory = Directory.CreateTempSubdirectory("jallenix-trust").FullName;
        File.WriteAllText(Path.Combine(directory, "loopback.pem"), Certificate.ExportCertificatePem());
        setenv("SSL_CERT_FILE", Path.Combine(directory, "loopback.pem"), 1);
        // The file must stay readable for every later chain build, so the directory is removed
        // only when the process exits.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Directory.Delete(directory, recursive: true);
    }

    [DllImport("libc")]
    private static extern int setenv(string name, string value, int overwrite);
}

/// <summary>
/// xUnit makes a new instance for each test, calling InitializeAsync before it and DisposeAsync
/// after it, so no stub, database or directory is shared between tests.
/// </summary>
public sealed class MarketplaceTests : IAsyncLifetime
{
    private readonly string _directory = Directory.CreateTempSubdirectory("jallenix-marketplace").FullName;
    private CatalogFunction _function = null!;
    private TestApp _app = null!;

    public async Task InitializeAsync()
    {
        _function = await CatalogFunction.StartAsync(Path.Combine(_directory, "function"), LoopbackCertificate.Certificate);
        _app = new TestApp(new Dictionary<string, string> { ["Marketplace:FunctionBaseUri"] = _function.BaseUri.ToString() });
    }

    public async Task DisposeAsync()
    {
        _app.Dispose();
        // The offline test disposes the stub early, so this call can also run on a stub that is
        // already disposed.
        await _function.DisposeAsync();
        Directory.Delete(_directory, recursive: true);
    }

    [Fact]
    public async Task LoadShowsTheCatalogAfterTheFirstRefresh()
    {
        var shop = _app.Get<ShopViewModel>();

        // LoadAsync brings the first page of 50 cards, and the "+" marks that more remain; the
        // paging test reaches 58 after loading more.
        await shop.LoadAsync();

        Assert.Null(shop.StatusMessage);
        Assert.Equal("50+ quests", shop.ResultSummary);
        Assert.Equal(new ShopQuestCard("Anime Phrases", "Lines every fan hears, with what they mean.", "Japanese · 40 items", "Free"), shop.Quests[0]);
        Assert.Equal(new ShopQuestCard("Chinese Menus", null, "Chinese · HSK 2 · 50 items · Jallenix", "Paid"), shop.Quests[2]);
    }

    [Fact]
    public async Task FiltersOfferTheCatalogsLanguagesDifficultiesAndTags()
    {
        var shop = _app.Get<ShopViewModel>();

        await shop.LoadAsync();

        Assert.Equal([null, "zh", "ja", "ko"], shop.Languages.Select(choice => choice.Code));
        Assert.Equal(["All levels", "HSK 1", "HSK 2", "JLPT N2", "JLPT N3", "JLPT N4", "JLPT N5", "TOPIK 1", "TOPIK 2"], shop.Difficulties.Select(choice => choice.Label));
        Assert.Equal(new ShopFilterChoice("JLPT N4", "N4", "jlpt"), shop.Difficulties[5]);
        Assert.Equal(
            ["All topics", "beginner", "culture", "daily life", "food", "kana", "kanji", "pronunciation", "shopping", "travel", "verbs", "vocabulary", "work"],
            shop.Topics.Select(choice => choice.Label));
        Assert.Equal(shop.Languages[0], shop.SelectedLanguage);
    }

    [Fact]
    public async Task SearchingByTextAndByFilterNarrowsTheCards()
    {
        var shop = _app.Get<ShopViewModel>();
        await shop.LoadAsync();

        // Setting the property filters at once, with no command, and "cafe" finding "Café" shows
        // that accents are ignored.
        shop.SearchText = "cafe";
        Assert.Equal(["Ordering at a Café"], shop.Quests.Select(card => card.Title));
        // Typed quotes and operators are matched as words, and words match by prefix.
        shop.SearchText = "hea\" TONE";
        // Both prefixes must match and "TONE" matches regardless of case, so only one card is
        // left.
        Assert.Equal(["Mandarin Tones"], shop.Quests.Select(card => card.Title));
        shop.SearchText = "";
        shop.SelectedTopic = shop.Topics.Single(choice => choice.Code == "daily-life");
        Assert.Equal(["Everyday Verbs", "Ordering at a Café", "Travel Conversations"], shop.Quests.Select(card => card.Title));
        shop.SelectedPrice = shop.Prices.Single(choice => choice.Code == "paid");
        shop.SelectedLanguage = shop.Languages.Single(choice => choice.Code == "ja");
        Assert.Equal(["Travel Conversations"], shop.Quests.Select(card => card.Title));
        Assert.Equal("1 quest", shop.ResultSummary);
    }

    [Fact]
    public async Task LoadMorePagesThroughTheCatalog()
    {
        var shop = _app.Get<ShopViewModel>();
        await shop.LoadAsync();
        Assert.True(shop.HasMore);

        await shop.LoadMoreCommand.ExecuteAsync(null);

        Assert.False(shop.HasMore);
        Assert.Equal("58 quests", shop.ResultSummary);
        // Counting distinct titles proves the second page adds the remaining 8 cards without
        // repeating any.
        Assert.Equal(58, shop.Quests.Select(card => card.Title).Distinct().Count());
        Assert.Equal("Travel Conversations", shop.Quests[^1].Title);
    }

    [Fact]
    public async Task RefreshInstallsTheServersNewerRevision()
    {
        var (database, shop) = (_app.Get<IMarketplaceDatabaseService>(), _app.Get<ShopViewModel>());
        await shop.LoadAsync();
        // Adds a quest to the stub's list; Publish then builds a snapshot at revision 2, which the
        // app has not yet seen.
        _function.Quests.Add(new("ja:festivals", "Seasonal Festivals", "Words for summer festivals.", "ja", "jlpt", "N4", null, 25, true, "culture"));
        _function.Publish();

        await shop.RefreshCommand.ExecuteAsync(null);

        Assert.Equal(2, await database.GetRevisionAsync(CancellationToken.None));
        shop.SearchText = "festival";
        Assert.Equal(["Seasonal Festivals"], shop.Quests.Select(card => card.Title));
    }

    [Fact]
    public async Task WithTheServerDownTheSavedCatalogShowsAndTheScreenSaysSo()
    {
        await _app.Get<ShopViewModel>().LoadAsync();
        await _function.DisposeAsync();
        var shop = _app.Get<ShopViewModel>();

        await shop.LoadAsync();

        Assert.Equal("Couldn't connect. Browsing previously loaded quests.", shop.StatusMessage);
        // With the stub gone, the first page of 50 cards and the four language choices come from
        // the catalog saved by the earlier load.
        Assert.Equal(50, shop.Quests.Count);
        Assert.Equal(4, shop.Languages.Count);
    }

    [Fact]
    public async Task SnapshotsWithAWrongHashShapeOrRevisionAreRefused()
    {
        var (database, catalog, shop) = (_app.Get<IMarketplaceDatabaseService>(), _app.Get<IMarketplaceCatalogService>(), _app.Get<ShopViewModel>());
        await shop.LoadAsync();
        // Builds revision 2 on the stub and copies it intact, then inverts every bit of its last
        // byte, so the served file keeps its size but no longer matches its published hash.
        _function.Publish();
        var copy = Path.Combine(_directory, "copy.db");
        File.Copy(_function.SnapshotPath, copy);
        var bytes = await File.ReadAllBytesAsync(_function.SnapshotPath);
        bytes[^1] ^= 0xFF;
        await File.WriteAllBytesAsync(_function.SnapshotPath, bytes);
        // Describes the intact copy; installing it with this manifest succeeds at the end and
        // yields revision 2.
        var manifest = new CatalogManifest(1, 2, DateTimeOffset.UtcNow, "copy.db", "", new FileInfo(copy).Length);
        var misshapen = Path.Combine(_directory, "misshapen.db");
        await using (var connection = new SqliteConnection($"Data Source={misshapen};Pooling=False"))
        {
            await connection.OpenAsync();
            await using var command = connection.CreateCommand();
            // The file holds a user version and a metadata row with revision 2 and nothing else,
            // so only its shape is wrong.
            command.CommandText = "PRAGMA user_version = 1; CREATE TABLE CatalogMetadata(Id INTEGER PRIMARY KEY, Revision INT); INSERT INTO CatalogMetadata VALUES (1, 2);";
            await command.ExecuteNonQueryAsync();
        }

        // In order: the stub's altered file fails its hash, the copy fails the revision 3 claim,
        // and the misshapen file fails the shape check, each with InvalidDataException.
        await Assert.ThrowsAsync<InvalidDataException>(() => catalog.RefreshAsync(force: false, CancellationToken.None));
        await Assert.ThrowsAsync<InvalidDataException>(() => database.InstallAsync(copy, manifest with { Revision = 3 }, CancellationToken.None));
        await Assert.ThrowsAsync<InvalidDataException>(() => database.InstallAsync(misshapen, manifest, CancellationToken.None));

        // None of the three refusals changed the installed revision or left a partial download
        // file in appdata.
        Assert.Equal(1, await database.GetRevisionAsync(CancellationToken.None));
        Assert.Empty(Directory.GetFiles(Path.Combine(_app.DeviceDirectory, "appdata"), "*.download"));
        // The same copy installs once the manifest's revision matches, so the earlier refusal came
        // from the revision alone.
        await database.InstallAsync(copy, manifest, CancellationToken.None);
        Assert.Equal(2, await database.GetRevisionAsync(CancellationToken.None));
    }
}
