using Jallenix.Common.Configuration;
using Jallenix.Data.Dictionary;
using Jallenix.Data.Games;
using Jallenix.Database;
using Jallenix.DeviceStandIn;
using Jallenix.Dictionary;
using Jallenix.Models.Content;
using Jallenix.Models.Games;
using Jallenix.Platforms.Maui.Content;
using Jallenix.Platforms.Maui.Pronunciation;
using Jallenix.Platforms.Maui.Storage;
using Jallenix.Queries;
using Jallenix.ViewModels.Dictionary;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging.Abstractions;

namespace Jallenix.Tests;

public sealed class DictionaryTests : IDisposable
{
    private readonly string _device = Directory.CreateTempSubdirectory("jallenix-dictionary-").FullName;
    private readonly MauiApplicationStorage _storage;
    private readonly ContentDatabaseService _database;
    private readonly SqliteGraphemeRepository _graphemes;
    private readonly SqliteLexemeRepository _lexemes;

    public DictionaryTests() => (_storage, _database, _graphemes, _lexemes) = Compose();

    public void Dispose() => Directory.Delete(_device, recursive: true);

    private string InstalledContent => Path.Combine(_storage.AppDataDirectory, "JallenixQuest.Content.ja.db");

    [Fact]
    public async Task SearchListsWritingSystemsFindsWordsAndKanjiByMeaningAndOpensThem()
    {
        var config = new SearchPresentationConfig();
        var search = new SearchViewModel(
            new DictionarySearchService(_lexemes, _graphemes, NullLogger<DictionarySearchService>.Instance),
            config, NullLogger<SearchViewModel>.Instance);
        var opened = new List<SearchNavigationRequestedEventArgs>();
        search.NavigationRequested += (_, request) => opened.Add(request);

        await search.InitializeAsync();
        Assert.Equal([null, "hiragana", "kanji", "katakana"], search.WritingSystems.Select(system => system.Code));
        Assert.Same(search.WritingSystems[0], search.SelectedWritingSystem);

        search.SearchText = " day ";
        await search.SearchNowCommand.ExecuteAsync(null);
        Assert.Equal(["日", "今日", "きょう"], search.Results.Select(result => result.Text));
        Assert.Equal("3 result(s).", search.StatusMessage);

        search.SelectedWritingSystem = search.WritingSystems.Single(system => system.Code == "hiragana");
        await search.SearchNowCommand.ExecuteAsync(null);
        Assert.Equal(["きょう"], search.Results.Select(result => result.Text));

        search.OpenResultCommand.Execute(search.Results[0]);
        search.SelectedWritingSystem = search.WritingSystems[0];
        await search.SearchNowCommand.ExecuteAsync(null);
        search.OpenResultCommand.Execute(search.Results[0]);
        Assert.Equal([("ja:lexeme:kyou", false), ("ja:grapheme:65e5", true)], opened.Select(request => (request.StableKey, request.IsGrapheme)));

        search.SearchText = "zzzq";
        await search.SearchNowCommand.ExecuteAsync(null);
        Assert.Empty(search.Results);
        Assert.Equal("No results for \"zzzq\".", search.StatusMessage);

        search.SearchText = "   ";
        await search.SearchNowCommand.ExecuteAsync(null);
        Assert.Equal(config.SearchPrompt, search.StatusMessage);
    }

    [Fact]
    public async Task SearchRanksByMatchThenCommonThenOrderAndMergesAWordWithItsKanji()
    {
        var service = new DictionarySearchService(_lexemes, _graphemes, NullLogger<DictionarySearchService>.Instance);

        // "one" starts with the text; the rest contain it, common words before the uncommon
        // spelling 友だち and the kanji that are no word of their own.
        var results = await service.SearchByMeaningAsync("on", null, 50, default);
        Assert.Equal(
            ["一", "いち", "テレビ", "人", "友達", "金", "かね", "ともだち", "ひと", "友だち", "月", "見"],
            results.Select(result => result.Text));
        Assert.Equal(("ja:lexeme:ichi", "ja:grapheme:4e00"), (results[0].LexemeStableKey, results[0].GraphemeStableKey));

        Assert.Equal(["テレビ"], (await service.SearchByMeaningAsync("on", "katakana", 50, default)).Select(result => result.Text));
        Assert.Equal(["一", "いち"], (await service.SearchByMeaningAsync("on", null, 2, default)).Select(result => result.Text));
    }

    [Fact]
    public async Task WordDetailsShowReadingSensesAndKanjiWithImagesOrTheirMessages()
    {
        // The quests holding the word come with the quest service (quest issue); without one the
        // quest list stays empty and the word stays.
        var voices = new StandInTextToSpeechEngine();
        var details = new WordDetailsViewModel(
            _lexemes,
            new MauiPronunciationService(voices, new PronunciationConfig { LanguageCode = "ja", PreferredRegionCode = "JP" }, NullLogger<MauiPronunciationService>.Instance),
            NullLogger<WordDetailsViewModel>.Instance, null!, new PackagedContentImageCatalog(_storage));

        await details.LoadAsync("ja:lexeme:yama ", default);
        Assert.Null(details.ErrorMessage);
        Assert.Equal("やま", details.Word!.PrimaryReading);
        var sense = Assert.Single(details.Senses);
        Assert.Equal(["noun"], sense.PartOfSpeech);
        Assert.Equal(["mountain", "hill"], sense.Glosses);
        var kanji = Assert.Single(details.Graphemes);
        Assert.Equal(("山", "mountain"), (kanji.Text, kanji.MeaningsSummary));
        Assert.True(File.Exists(Assert.Single(kanji.MnemonicImages)));
        await details.PlayPronunciationCommand.ExecuteAsync(null);
        Assert.Equal(("やま", "ja-JP"), (Assert.Single(voices.Spoken).Text, voices.Spoken.Single().Locale.Id));

        await details.LoadAsync("ja:lexeme:nothing", default);
        Assert.Equal("Word not found.", details.ErrorMessage);
        await details.LoadAsync(" ", default);
        Assert.Equal("Missing word key.", details.ErrorMessage);
    }

    [Fact]
    public async Task KanjiDetailsShowMeaningsGroupedReadingsAndComponents()
    {
        var details = new GraphemeDetailsViewModel(_graphemes, NullLogger<GraphemeDetailsViewModel>.Instance);

        await details.LoadAsync("ja:grapheme:660e", default);
        var kanji = details.Grapheme!;
        Assert.Equal(("明", "bright, light"), (kanji.Text, kanji.MeaningsSummary));
        Assert.Equal(["On'yomi: メイ、ミョウ", "Kun'yomi: あか.るい、あ.ける、あ.す"], kanji.ReadingGroups.Select(group => group.InlineLabel));
        Assert.Equal([("日", "day", "left • Radical • Depth 1"), ("月", "month", "right • Depth 1")],
            kanji.Components.Select(component => (component.Text, component.Meaning, component.MetadataSummary)));

        await details.LoadAsync("ja:grapheme:65e5", default);
        var names = details.Grapheme!.ReadingGroups[^1];
        Assert.Equal(("Name readings", false), (names.Label, names.IsExpanded));
        details.ToggleReadingGroupCommand.Execute(names);
        Assert.True(names.IsExpanded);

        await details.LoadAsync("ja:grapheme:0", default);
        Assert.Equal(("Character not found.", null), (details.ErrorMessage, details.Grapheme));
    }

    [Fact]
    public async Task GameContentGivesItemsByKeyAndCompatibleDistractors()
    {
        var learner = new LearnerDatabaseService(new LearnerDatabaseProvisioner(), new LearnerConfig(), _storage);
        await learner.InitializeAsync(default);
        await using (var connection = learner.CreateWritableConnection())
        {
            await connection.OpenAsync();
            foreach (var (key, prompt, answer) in new[] { ("user:ja:phrase:1", "I eat.", "食べます。"), ("user:ja:phrase:2", "I drink.", "飲みます。") })
            {
                await using var insert = connection.CreateCommand();
                insert.CommandText = Query.UserPhraseInsert;
                foreach (var (name, value) in new[] { ("@key", key), ("@language", "ja"), ("@explanationLanguage", "en"), ("@pattern", "masu"), ("@prompt", prompt), ("@answer", answer), ("@pronunciation", answer), ("@writingSystem", "japanese") })
                    insert.Parameters.AddWithValue(name, value);
                await insert.ExecuteNonQueryAsync();
            }
        }
        var content = new SqliteDistractorContentRepository(_database, new AppConfig(), learner);

        var items = await content.GetItemsAsync(["ja:lexeme:inu", "user:ja:phrase:1", "ja:phrase:travel:hello", "ja:grapheme:72ac", "ja:lexeme:inu", "ja:lexeme:nothing"], default);
        Assert.Equal(
            [new("ja:grapheme:72ac", "grapheme", "kanji", "dog", "犬", "ケン", false, true),
             new("ja:lexeme:inu", "lexeme", "kanji", "dog", "犬", "いぬ", false, true),
             new("ja:phrase:travel:hello", "phrase", "japanese", "Hello.", "こんにちは。", "こんにちは。", false, true),
             new GameContentItem("user:ja:phrase:1", "phrase", "japanese", "I eat.", "食べます。", "食べます。", false, true)],
            items);
        Assert.Null(await content.GetItemAsync("ja:lexeme:nothing", default));
        Assert.Equal("user:ja:phrase:2", Assert.Single(await content.GetCompatibleCandidatesAsync("user:ja:phrase:1", 5, default)).StableKey);

        // 時 shares 日 with 明 and 間, so they come first.
        var candidates = await content.GetCompatibleCandidatesAsync("ja:grapheme:6642", 2, default);
        Assert.Equal(["ja:grapheme:660e", "ja:grapheme:9593"], candidates.Select(candidate => candidate.StableKey).Order());
        Assert.All(candidates, candidate => Assert.Equal((1, 4, 2), (candidate.SharedComponentCount, candidate.TargetComponentCount, candidate.CandidateComponentCount)));

        // Small ぁ is offered for あ only when small forms are eligible.
        Assert.DoesNotContain("ja:grapheme:3041", (await content.GetCompatibleCandidatesAsync("ja:grapheme:3042", 100, default)).Select(candidate => candidate.StableKey));
        Assert.Contains("ja:grapheme:3041", (await content.GetCompatibleCandidatesAsync("ja:grapheme:3042", 100, default, new DistractorEligibility(true))).Select(candidate => candidate.StableKey));
    }

    [Fact]
    public async Task AWordWithoutLearnerLanguageGlossesShowsItsSearchMeaningsAsOneSense()
    {
        await _database.InitializeAsync(default);
        Execute("DELETE FROM SenseGloss WHERE SenseId IN (SELECT s.Id FROM Sense s JOIN ContentItem ci ON ci.Id = s.LexemeId WHERE ci.StableKey = 'ja:lexeme:gin');");

        var word = await _lexemes.GetWordDetailsAsync("ja:lexeme:gin", default);
        var sense = Assert.Single(word!.Senses);
        Assert.Equal(0, sense.Id);
        Assert.Equal(["silver", "silver (colour)"], sense.Glosses);
        Assert.Equal(["ja:lexeme:inu"], (await _lexemes.GetGlossesAsync(["ja:lexeme:gin", "ja:lexeme:inu"], default)).Keys);
    }

    [Fact]
    public async Task ResolvesWrittenFormsAndReadingsToWordKeys()
    {
        var plain = await _lexemes.ResolveStableKeysAsync(["犬", "ぎん", "犬", "ない"], default);
        Assert.Equal([("ぎん", "ja:lexeme:gin"), ("犬", "ja:lexeme:inu")], plain.Select(pair => (pair.Key, pair.Value)).Order());
        var contextual = await _lexemes.ResolveStableKeysAsync([new LexemeResolutionRequest("たべる", TextTokenCategory.Verb)], default);
        Assert.Equal("ja:lexeme:taberu", contextual["たべる"]);
    }

    [Fact]
    public async Task InstalledContentIsReplacedOnlyWhenThePackagedVersionDiffers()
    {
        await _database.InitializeAsync(default);
        Execute("DELETE FROM SenseGloss;");
        await Compose().Database.InitializeAsync(default);
        Assert.Equal(0L, Scalar("SELECT COUNT(*) FROM SenseGloss;"));

        Execute("UPDATE DatabaseMetadata SET Value = 'old' WHERE Key = 'ContentVersion';");
        await Compose().Database.InitializeAsync(default);
        Assert.NotEqual(0L, Scalar("SELECT COUNT(*) FROM SenseGloss;"));
        Assert.NotEqual("old", Scalar("SELECT Value FROM DatabaseMetadata WHERE Key = 'ContentVersion';"));

        await Assert.ThrowsAsync<InvalidOperationException>(
            () => new ContentDatabaseService(new ContentDatabaseConfig(), _storage).InitializeAsync(default));
    }

    /// <summary>
    /// The content services as the app composes them, on the device stand-in.
    /// </summary>
    private (MauiApplicationStorage Storage, ContentDatabaseService Database, SqliteGraphemeRepository Graphemes, SqliteLexemeRepository Lexemes) Compose()
    {
        var storage = new MauiApplicationStorage(new StandInFileSystem(_device, Path.Combine(AppContext.BaseDirectory, "Resources", "Raw")));
        var database = new ContentDatabaseService(new ContentDatabaseConfig
        {
            CorePackagedAssetName = "JallenixQuest.Core.db",
            InstalledCoreFileName = "JallenixQuest.Core.db",
            LanguageContentPackagedAssetName = "JallenixQuest.Content.ja.db",
            InstalledLanguageContentFileName = "JallenixQuest.Content.ja.db",
        }, storage);
        var appConfig = new AppConfig();
        var graphemes = new SqliteGraphemeRepository(database, appConfig);
        return (storage, database, graphemes, new SqliteLexemeRepository(database, appConfig, graphemes));
    }

    private object? Scalar(string sql)
    {
        using var connection = new SqliteConnection($"Data Source={InstalledContent};Pooling=False");
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        return command.ExecuteScalar();
    }

    private void Execute(string sql) => Scalar(sql);
}
