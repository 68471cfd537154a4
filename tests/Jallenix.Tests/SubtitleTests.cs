using Jallenix.Common.Configuration;
using Jallenix.Data.Dictionary;
using Jallenix.Data.Games;
using Jallenix.Data.Learning;
using Jallenix.Data.Quests;
using Jallenix.Database;
using Jallenix.DeviceStandIn;
using Jallenix.Learning;
using Jallenix.Japanese;
using Jallenix.Models.Content;
using Jallenix.OpenSubtitles;
using Jallenix.OpenSubtitlesServer;
using Jallenix.Platforms.Maui.Storage;
using Jallenix.Quests;
using Jallenix.ViewModels.Quests;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging.Abstractions;

namespace Jallenix.Tests;

public sealed class SubtitleTests : IAsyncLifetime
{
    private static readonly LearnerConfig Learner = new() { TargetLanguageCode = "ja", ExplanationLanguageCode = "en" };
    private readonly string _dir = Directory.CreateTempSubdirectory("jallenix-subtitles-").FullName;
    private OpenSubtitlesReplacement _server = null!;
    private MauiApplicationStorage _storage = null!;
    private HttpClient _http = null!;

    public async Task InitializeAsync()
    {
        _server = await OpenSubtitlesReplacement.StartAsync();
        _storage = new MauiApplicationStorage(new StandInFileSystem(_dir, Path.Combine(AppContext.BaseDirectory, "Resources", "Raw")));
        _http = new HttpClient { BaseAddress = _server.ApiBaseUrl };
    }

    public async Task DisposeAsync()
    {
        _http.Dispose();
        await _server.DisposeAsync();
        SqliteConnection.ClearAllPools();
        Directory.Delete(_dir, recursive: true);
    }

    [Fact]
    public async Task SearchPickAndImportGiveAUserQuestOfDictionaryWordsAndCuePhrasesThatCanBeActivated()
    {
        var app = Compose();
        app.Screen.Query = "dog";
        await app.Screen.SearchCommand.ExecuteAsync(null);
        app.Screen.SelectedFeature = Assert.Single(app.Screen.Results);
        await app.Screen.ImportCommand.ExecuteAsync(null);

        Assert.Equal("Quest \"The Dog's Book\" created with 10 words and 2 phrases.", app.Screen.StatusMessage);
        Assert.NotNull(app.Screen.ImportedQuest!.Message);
        var quest = Assert.Single(await app.Quests.GetAvailableQuestsAsync(default), q => q.Title == "The Dog's Book");
        var keys = quest.Items.Select(item => item.LearningItemStableKey).ToArray();
        Assert.Equal(
            ["ame", "hon", "inu", "kyou", "mizu", "neko", "nomu", "sakana", "sensei", "taberu"],
            keys.Where(key => key.StartsWith("ja:lexeme:")).Select(key => key["ja:lexeme:".Length..]).Order());
        var phrases = keys.Where(key => key.StartsWith("user:ja:phrase:")).ToArray();
        Assert.Equal(["dog's book", "is eating"], (await app.Content.GetItemsAsync(phrases, default)).Select(item => item.PromptText).Order());
        var id = (await app.Learner.GetCurrentAsync(default)).Id;
        await app.Quests.SetSelectionAsync(id, quest.StableKey, "reading-only", true, default);
        Assert.Contains(new(id, quest.StableKey, "reading-only", true), await app.Quests.GetSelectionsAsync(id, default));
        var practice = await app.Quests.GetPracticeCandidatesAsync(id, [quest.StableKey], default);
        Assert.NotEmpty(practice);
        Assert.All(practice, candidate => Assert.Contains(candidate.LearningItemStableKey, keys));
    }

    [Fact]
    public async Task ImportFromAUrlGivesAUserQuestOfTheFilesWords()
    {
        var app = Compose();
        app.Screen.SubtitleUrl = new Uri(_server.BaseUri, "files/2012.ja.srt").ToString();
        await app.Screen.ImportFromUrlCommand.ExecuteAsync(null);

        var quest = Assert.Single(await app.Quests.GetAvailableQuestsAsync(default), q => q.StableKey == app.Screen.ImportedQuest!.QuestStableKey);
        Assert.Equal("2012.ja", quest.Title);
        Assert.Equal(["ja:lexeme:ame", "ja:lexeme:ashita", "ja:lexeme:iku", "ja:lexeme:kawa", "ja:lexeme:kuruma"], quest.Items.Select(item => item.LearningItemStableKey).Order());
    }

    [Fact]
    public async Task ASubtitleWithNoKnownWordsImportsWithTheCountsSayingSo()
    {
        var app = Compose();
        app.Screen.SubtitleUrl = new Uri(_server.BaseUri, "files/menu.ja.srt").ToString();
        await app.Screen.ImportFromUrlCommand.ExecuteAsync(null);

        var result = app.Screen.ImportedQuest!;
        Assert.Equal((2, 4, 3, 0, 3, 0), (result.CueCount, result.TokenCount, result.UniqueTokenCount, result.MatchedLexemeCount, result.UnmatchedTokenCount, result.MatchedPhraseCount));
        Assert.Equal("No known words were found in \"menu.ja\"; the quest is empty.", app.Screen.StatusMessage);
    }

    [Fact]
    public async Task ParserGivesTimedCuesWithoutMarkupReadingsOrSpeakerNames()
    {
        var path = Path.Combine(_dir, "cues.srt");
        await File.WriteAllTextAsync(path, "1\n00:00:01,500 --> 00:00:03,000\n<i>（ケン）犬(いぬ)の本</i>\n&amp; 水\n\n2\n00:00:04.000 --> 00:00:05,250\nケンが来た\n\n3\n00:00:06,000 --> 00:00:07,000\n<b></b>");

        Assert.Equal(
            [new SubtitleCue(TimeSpan.FromSeconds(1.5), TimeSpan.FromSeconds(3), "犬の本 & 水"), new(TimeSpan.FromSeconds(4), TimeSpan.FromSeconds(5.25), "が来た")],
            await new SrtSubtitleTextParser().ParseCuesAsync(path));
    }

    [Fact]
    public void TokensOfACueGiveTheNounNoNounAndTeProgressivePhrasesWithTheirMeanings()
    {
        var analyzer = new JapaneseGrammarPhraseAnalyzer();

        var found = analyzer.FindCandidates(new KuromojiJapaneseTokenizer().Tokenize("犬の本です。猫が魚を食べている。"));

        Assert.Equal(
            [("犬の本", "ja:noun-no-noun", "犬+本"), ("食べている", "ja:verb-te-progressive", "食べる")],
            found.Select(c => (c.Surface, c.PatternCode, string.Join('+', c.ComponentDictionaryForms))));
        Assert.Equal("dog's book", analyzer.ComposeMeaning(found[0], ["dog", "book; volume"], "en"));
        Assert.Equal("is eating", analyzer.ComposeMeaning(found[1], ["to eat"], "en"));
        Assert.Null(analyzer.ComposeMeaning(found[1], ["to eat"], "fr"));
    }

    [Fact]
    public async Task TokenDictionaryFormsResolveToTheWordsOfTheShippedDictionary()
    {
        var tokens = new KuromojiJapaneseTokenizer().Tokenize("先生は水を飲みます。テレビを見ている。ピザ！");

        var lexemes = Compose().Lexemes;
        var resolved = await lexemes.ResolveStableKeysAsync(tokens.Select(token => new LexemeResolutionRequest(token.DictionaryForm, token.Category)).ToArray(), default);

        Assert.Equal(
            ["ja:lexeme:sensei", "ja:lexeme:mizu", "ja:lexeme:nomu", "ja:lexeme:terebi", "ja:lexeme:miru", null],
            tokens.Where(token => token.Role == TextTokenRole.Lexical).Select(token => resolved.GetValueOrDefault(token.DictionaryForm)));
        Assert.Empty(await lexemes.ResolveStableKeysAsync(Array.Empty<LexemeResolutionRequest>(), default));
    }

    [Fact]
    public async Task SourceListsShowsWithEpisodesAndSavesTheBestFileAsUtf8OrSaysThereIsNone()
    {
        var source = Source("test-key");

        var show = Assert.Single(await source.SearchAsync("river", "ja"));
        Assert.Equal((MediaFeatureType.TvShow, "River Town", 2022, true), (show.Type, show.Title, show.Year, show.HasTargetLanguageSubtitles));
        Assert.Equal([(1, 2011L), (2, 2012L)], Assert.Single(show.Seasons).Episodes.Select(e => (e.EpisodeNumber, e.FeatureId)));
        var file = await source.DownloadBestSubtitleAsync(2012, "ja");
        Assert.Equal(Path.Combine(_storage.AppDataDirectory, "subtitles", "2012.ja.srt"), file.FilePath);
        Assert.Contains("明日は雨です。", await File.ReadAllTextAsync(file.FilePath));
        await Assert.ThrowsAsync<InvalidOperationException>(() => source.DownloadBestSubtitleAsync(2012, "en"));
        await Assert.ThrowsAsync<HttpRequestException>(() => Source(" ").SearchAsync("river", "ja"));
    }

    [Fact]
    public async Task SearchWithNoSourceConfiguredOrAnEmptyQuerySaysSo()
    {
        var screen = Screen(Source(""), null!);
        screen.Query = "dog";
        await screen.SearchCommand.ExecuteAsync(null);
        Assert.Equal("Subtitle search is not set up.", screen.StatusMessage);

        screen = Screen(Source("test-key"), null!);
        screen.Query = "  ";
        await screen.SearchCommand.ExecuteAsync(null);
        Assert.Equal("Type a film or show title to search.", screen.StatusMessage);
        Assert.Empty(screen.Results);
    }

    /// <summary>
    /// The import and quest services as the app joins them, on the device stand-in and the shipped
    /// content, with the subtitle source pointed at the replacement server.
    /// </summary>
    private (BuildQuestViewModel Screen, QuestService Quests, CurrentLearnerService Learner, SqliteDistractorContentRepository Content, SqliteLexemeRepository Lexemes) Compose()
    {
        var appConfig = new AppConfig();
        var content = new ContentDatabaseService(new ContentDatabaseConfig
        {
            CorePackagedAssetName = "JallenixQuest.Core.db",
            InstalledCoreFileName = "JallenixQuest.Core.db",
            LanguageContentPackagedAssetName = "JallenixQuest.Content.ja.db",
            InstalledLanguageContentFileName = "JallenixQuest.Content.ja.db",
        }, _storage);
        var learnerDatabase = new LearnerDatabaseService(new LearnerDatabaseProvisioner(), Learner, _storage);
        var questRepository = new SqliteQuestRepository(new QuestDatabaseService(new QuestDatabaseConfig(), _storage), learnerDatabase);
        var lexemes = new SqliteLexemeRepository(content, appConfig, new SqliteGraphemeRepository(content, appConfig));
        var items = new SqliteDistractorContentRepository(content, appConfig, learnerDatabase);
        var importer = new SubtitleQuestImportService(new SrtSubtitleTextParser(), [new KuromojiJapaneseTokenizer()], [new JapaneseGrammarPhraseAnalyzer()], lexemes, items, questRepository, Learner);
        var quests = new QuestService(questRepository, new SqliteLearnerQuestRepository(learnerDatabase), new SqliteLearnerProgressRepository(learnerDatabase));
        return (Screen(Source("test-key"), importer), quests, new CurrentLearnerService(new SqliteLearnerProfileRepository(learnerDatabase, Learner)), items, lexemes);
    }

    private OpenSubtitlesService Source(string apiKey) =>
        new(_http, new OpenSubtitlesConfig { BaseUrl = _server.ApiBaseUrl.ToString(), ApiKey = apiKey }, _storage);

    private BuildQuestViewModel Screen(OpenSubtitlesService source, SubtitleQuestImportService importer) =>
        new(source, new SubtitleUrlDownloadService(_http, _storage), importer, NullLogger<BuildQuestViewModel>.Instance);
}
