/*
 * Exercises the dictionary content end to end through a TestApp. It covers meaning search in the
 * view model and in the search service, the word and kanji detail screens, and game items with
 * their distractor candidates. It also covers resolving written forms to word keys and when the
 * installed content database is replaced. Expected texts and keys come from the content the app
 * installs. Scalar and Execute open the installed content file directly, to edit or read it
 * outside the services.
 */
using Jallenix.Common.Configuration;
using Jallenix.Database;
using Jallenix.DeviceStandIn;
using Jallenix.Interface.Data.Dictionary;
using Jallenix.Interface.Data.Games;
using Jallenix.Interface.Database;
using Jallenix.Interface.Dictionary;
using Jallenix.Interface.Platform.Storage;
using Jallenix.Models.Content;
using Jallenix.Models.Games;
using Jallenix.Platforms.Maui.Pronunciation;
using Jallenix.Queries;
using Jallenix.ViewModels.Dictionary;
using Microsoft.Data.Sqlite;

namespace Jallenix.Tests;

public sealed class DictionaryTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance per test, so each test gets its own TestApp, which Dispose
    /// releases.
    /// </summary>
    private readonly TestApp _app = new();

    public void Dispose() => _app.Dispose();

    private ILexemeRepository Lexemes => _app.Get<ILexemeRepository>();

    private string InstalledContent => Path.Combine(_app.Get<IApplicationStorage>().AppDataDirectory, "JallenixQuest.Content.ja.db");

    [Fact]
    public async Task SearchListsWritingSystemsFindsWordsAndKanjiByMeaningAndOpensThem()
    {
        var config = _app.Get<SearchPresentationConfig>();
        var search = _app.Get<SearchViewModel>();
        var opened = new List<SearchNavigationRequestedEventArgs>();
        search.NavigationRequested += (_, request) => opened.Add(request);

        await search.InitializeAsync();
        // The first entry has a null code and is selected after initialization.
        Assert.Equal([null, "hiragana", "kanji", "katakana"], search.WritingSystems.Select(system => system.Code));
        Assert.Same(search.WritingSystems[0], search.SelectedWritingSystem);

        // The surrounding spaces are expected to be ignored by the search.
        search.SearchText = " day ";
        await search.SearchNowCommand.ExecuteAsync(null);
        Assert.Equal(["日", "今日", "きょう"], search.Results.Select(result => result.Text));
        Assert.Equal("3 result(s).", search.StatusMessage);

        search.SelectedWritingSystem = search.WritingSystems.Single(system => system.Code == "hiragana");
        await search.SearchNowCommand.ExecuteAsync(null);
        // The hiragana filter keeps only the reading.
        Assert.Equal(["きょう"], search.Results.Select(result => result.Text));

        // The first open is the hiragana word result and the second the kanji from the unfiltered
        // list, so both IsGrapheme values are checked.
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
        // A blank search shows the configured prompt instead of a result count.
        Assert.Equal(config.SearchPrompt, search.StatusMessage);
    }

    [Fact]
    public async Task SearchRanksByMatchThenCommonThenOrderAndMergesAWordWithItsKanji()
    {
        var service = _app.Get<IDictionarySearchService>();

        // "one" starts with the text; the rest contain it, common words before the uncommon
        // spelling 友だち and the kanji that are no word of their own.
        // Two searches on the cold path share one execution.
        var first = service.SearchByMeaningAsync("on", null, 50, default);
        var results = await service.SearchByMeaningAsync("on", null, 50, default);
        Assert.Same(await first, results);
        Assert.Equal(
            ["一", "いち", "テレビ", "人", "友達", "金", "かね", "ともだち", "ひと", "友だち", "月", "見"],
            results.Select(result => result.Text));
        // The first result carries both a word key and a kanji key, showing いち and 一 merged into
        // one entry.
        Assert.Equal(("ja:lexeme:ichi", "ja:grapheme:4e00"), (results[0].LexemeStableKey, results[0].GraphemeStableKey));

        Assert.Equal(["テレビ"], (await service.SearchByMeaningAsync("on", "katakana", 50, default)).Select(result => result.Text));
        // A limit of 2 keeps the first two of the ranked list.
        Assert.Equal(["一", "いち"], (await service.SearchByMeaningAsync("on", null, 2, default)).Select(result => result.Text));
    }

    [Fact]
    public async Task WordDetailsShowReadingSensesAndKanjiWithImagesOrTheirMessages()
    {
        var voices = (StandInTextToSpeechEngine)_app.Get<ITextToSpeechEngine>();
        var details = _app.Get<WordDetailsViewModel>();

        // The trailing space in the key is expected to be ignored.
        await details.LoadAsync("ja:lexeme:yama ", default);
        Assert.Null(details.ErrorMessage);
        Assert.Equal("やま", details.Word!.PrimaryReading);
        var sense = Assert.Single(details.Senses);
        Assert.Equal(["noun"], sense.PartOfSpeech);
        Assert.Equal(["mountain", "hill"], sense.Glosses);
        var kanji = Assert.Single(details.Graphemes);
        Assert.Equal(("山", "mountain"), (kanji.Text, kanji.MeaningsSummary));
        Assert.True(File.Exists(Assert.Single(kanji.MnemonicImages)));
        Assert.Equal(["ja:quest:everyday-words"], details.InstalledQuests.Quests.Select(quest => quest.StableKey));
        await details.PlayPronunciationCommand.ExecuteAsync(null);
        // The engine is cast to its concrete type to read what was spoken. The word is spoken by
        // its primary reading with the ja-JP locale.
        Assert.Equal(("やま", "ja-JP"), (Assert.Single(voices.Spoken).Text, voices.Spoken.Single().Locale.Id));

        await details.LoadAsync("ja:lexeme:nothing", default);
        Assert.Equal("Word not found.", details.ErrorMessage);
        await details.LoadAsync(" ", default);
        // An unknown key and a blank key give different messages.
        Assert.Equal("Missing word key.", details.ErrorMessage);
    }

    [Fact]
    public async Task KanjiDetailsShowMeaningsGroupedReadingsAndComponents()
    {
        var details = _app.Get<GraphemeDetailsViewModel>();

        await details.LoadAsync("ja:grapheme:660e", default);
        var kanji = details.Grapheme!;
        Assert.Equal(("明", "bright, light"), (kanji.Text, kanji.MeaningsSummary));
        Assert.Equal(["On'yomi: メイ、ミョウ", "Kun'yomi: あか.るい、あ.ける、あ.す"], kanji.ReadingGroups.Select(group => group.InlineLabel));
        Assert.Equal([("日", "day", "left • Radical • Depth 1"), ("月", "month", "right • Depth 1")],
            kanji.Components.Select(component => (component.Text, component.Meaning, component.MetadataSummary)));

        await details.LoadAsync("ja:grapheme:65e5", default);
        var names = details.Grapheme!.ReadingGroups[^1];
        // The last group holds the name readings, and starts collapsed until toggled.
        Assert.Equal(("Name readings", false), (names.Label, names.IsExpanded));
        details.ToggleReadingGroupCommand.Execute(names);
        Assert.True(names.IsExpanded);

        await details.LoadAsync("ja:grapheme:0", default);
        // An unknown kanji sets the error and leaves Grapheme null.
        Assert.Equal(("Character not found.", null), (details.ErrorMessage, details.Grapheme));
    }

    [Fact]
    public async Task GameContentGivesItemsByKeyAndCompatibleDistractors()
    {
        var learner = _app.Get<LearnerDatabaseService>();
        await learner.InitializeAsync(default);
        // Inserts two learner phrases with the app's own insert SQL, so the repository sees them
        // alongside the installed content.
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
        var content = _app.Get<IDistractorContentRepository>();

        var items = await content.GetItemsAsync(["ja:lexeme:inu", "user:ja:phrase:1", "ja:phrase:travel:hello", "ja:grapheme:72ac", "ja:lexeme:inu", "ja:lexeme:nothing"], default);
        // The request holds a duplicate key and an unknown key. The result has each known item
        // once, in ordinal key order: ja:grapheme, ja:lexeme, ja:phrase, then user.
        Assert.Equal(
            [new("ja:grapheme:72ac", "grapheme", "kanji", "dog", "犬", "ケン", false, true),
             new("ja:lexeme:inu", "lexeme", "kanji", "dog", "犬", "いぬ", false, true),
             new("ja:phrase:travel:hello", "phrase", "japanese", "Hello.", "こんにちは。", "こんにちは。", false, true),
             new GameContentItem("user:ja:phrase:1", "phrase", "japanese", "I eat.", "食べます。", "食べます。", false, true)],
            items);
        Assert.Null(await content.GetItemAsync("ja:lexeme:nothing", default));
        // The only candidate for the learner phrase is the other learner phrase, even with a limit
        // of 5.
        Assert.Equal("user:ja:phrase:2", Assert.Single(await content.GetCompatibleCandidatesAsync("user:ja:phrase:1", 5, default)).StableKey);

        // 時 shares 日 with 明 and 間, so they come first.
        var candidates = await content.GetCompatibleCandidatesAsync("ja:grapheme:6642", 2, default);
        // Sorted before comparing because the order of the two is not asserted. Both share 1
        // component, with 4 in the target and 2 in each candidate.
        Assert.Equal(["ja:grapheme:660e", "ja:grapheme:9593"], candidates.Select(candidate => candidate.StableKey).Order());
        Assert.All(candidates, candidate => Assert.Equal((1, 4, 2), (candidate.SharedComponentCount, candidate.TargetComponentCount, candidate.CandidateComponentCount)));

        // Small ぁ is offered for あ only when small forms are eligible.
        Assert.DoesNotContain("ja:grapheme:3041", (await content.GetCompatibleCandidatesAsync("ja:grapheme:3042", 100, default)).Select(candidate => candidate.StableKey));
        Assert.Contains("ja:grapheme:3041", (await content.GetCompatibleCandidatesAsync("ja:grapheme:3042", 100, default, new DistractorEligibility(true))).Select(candidate => candidate.StableKey));
    }

    [Fact]
    public async Task AWordWithoutLearnerLanguageGlossesShowsItsSearchMeaningsAsOneSense()
    {
        await _app.Get<IContentDatabaseService>().InitializeAsync(default);
        // Deletes every gloss of gin, leaving it no learner-language sense.
        Execute("DELETE FROM SenseGloss WHERE SenseId IN (SELECT s.Id FROM Sense s JOIN ContentItem ci ON ci.Id = s.LexemeId WHERE ci.StableKey = 'ja:lexeme:gin');");

        var word = await Lexemes.GetWordDetailsAsync("ja:lexeme:gin", default);
        var sense = Assert.Single(word!.Senses);
        // Id 0 marks the single sense built from the search meanings.
        Assert.Equal(0, sense.Id);
        Assert.Equal(["silver", "silver (colour)"], sense.Glosses);
        // Gin is left out of the gloss lookup because it no longer has glosses.
        Assert.Equal(["ja:lexeme:inu"], (await Lexemes.GetGlossesAsync(["ja:lexeme:gin", "ja:lexeme:inu"], default)).Keys);
    }

    [Fact]
    public async Task ResolvesWrittenFormsAndReadingsToWordKeys()
    {
        // The duplicate 犬 is resolved once and ない is left out; Order makes the comparison
        // independent of dictionary order.
        var plain = await Lexemes.ResolveStableKeysAsync(["犬", "ぎん", "犬", "ない"], default);
        Assert.Equal([("ぎん", "ja:lexeme:gin"), ("犬", "ja:lexeme:inu")], plain.Select(pair => (pair.Key, pair.Value)).Order());
        // The category lets たべる resolve as a verb.
        var contextual = await Lexemes.ResolveStableKeysAsync([new LexemeResolutionRequest("たべる", TextTokenCategory.Verb)], default);
        Assert.Equal("ja:lexeme:taberu", contextual["たべる"]);
    }

    [Fact]
    public async Task InstalledContentIsReplacedOnlyWhenThePackagedVersionDiffers()
    {
        await _app.Get<IContentDatabaseService>().InitializeAsync(default);
        Execute("DELETE FROM SenseGloss;");
        // A new service with the same version keeps the edited file, so the gloss count stays at
        // zero.
        await NewContentDatabase(_app.Get<ContentDatabaseConfig>()).InitializeAsync(default);
        Assert.Equal(0L, Scalar("SELECT COUNT(*) FROM SenseGloss;"));

        // Changing the stored version makes the next initialization replace the file, which
        // restores the glosses and the version.
        Execute("UPDATE DatabaseMetadata SET Value = 'old' WHERE Key = 'ContentVersion';");
        await NewContentDatabase(_app.Get<ContentDatabaseConfig>()).InitializeAsync(default);
        Assert.NotEqual(0L, Scalar("SELECT COUNT(*) FROM SenseGloss;"));
        Assert.NotEqual("old", Scalar("SELECT Value FROM DatabaseMetadata WHERE Key = 'ContentVersion';"));
    }

    /// <summary>
    /// Built directly, so each call runs initialization on a new instance.
    /// </summary>
    private ContentDatabaseService NewContentDatabase(ContentDatabaseConfig config) => new(config, _app.Get<IApplicationStorage>());

    private object? Scalar(string sql)
    {
        // Pooling is off, so the file is not kept open after this connection closes and the
        // service can replace it.
        using var connection = new SqliteConnection($"Data Source={InstalledContent};Pooling=False");
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        return command.ExecuteScalar();
    }

    /// <summary>
    /// Runs a statement by discarding the scalar result.
    /// </summary>
    private void Execute(string sql) => Scalar(sql);
}
