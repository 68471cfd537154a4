/*
 * Tests building user quests from subtitles against a local replacement of the subtitle API,
 * started fresh for each test, with the app pointed at its base URL under the key "local". Tests
 * cover searching and importing through the build-quest screen, importing from a file URL, SRT
 * parsing, tokenising and phrase finding, lexeme resolution, the subtitle source service, and
 * behaviour with a blank API key. Imported words become quest items keyed "ja:lexeme:…", and found
 * phrases become items keyed "user:ja:phrase:…".
 */
using Jallenix.Interface.Content;
using Jallenix.Interface.Data.Dictionary;
using Jallenix.Interface.Data.Games;
using Jallenix.Interface.Learning;
using Jallenix.Interface.Platform.Storage;
using Jallenix.Interface.Quests;
using Jallenix.Japanese;
using Jallenix.Models.Content;
using Jallenix.OpenSubtitlesServer;
using Jallenix.Quests;
using Jallenix.ViewModels.Quests;

namespace Jallenix.Tests;

public sealed class SubtitleTests : IAsyncLifetime
{
    private OpenSubtitlesReplacement _server = null!;
    private TestApp _app = null!;

    public async Task InitializeAsync()
    {
        _server = await OpenSubtitlesReplacement.StartAsync();
        _app = App("local");
    }

    public async Task DisposeAsync()
    {
        _app.Dispose();
        await _server.DisposeAsync();
    }

    [Fact]
    public async Task SearchPickAndImportGiveAUserQuestOfDictionaryWordsAndCuePhrasesThatCanBeActivated()
    {
        var (screen, quests) = (_app.Get<BuildQuestViewModel>(), _app.Get<IQuestService>());
        screen.Query = "dog";
        await screen.SearchCommand.ExecuteAsync(null);
        // The search gives exactly one feature, which is selected for import.
        screen.SelectedFeature = Assert.Single(screen.Results);
        await screen.ImportCommand.ExecuteAsync(null);

        // The status counts the 10 matched dictionary words and the 2 phrases separately.
        Assert.Equal("Quest \"The Dog's Book\" created with 10 words and 2 phrases.", screen.StatusMessage);
        Assert.NotNull(screen.ImportedQuest!.Message);
        var quest = Assert.Single(await quests.GetAvailableQuestsAsync(default), q => q.Title == "The Dog's Book");
        var keys = quest.Items.Select(item => item.LearningItemStableKey).ToArray();
        Assert.Equal(
            ["ame", "hon", "inu", "kyou", "mizu", "neko", "nomu", "sakana", "sensei", "taberu"],
            keys.Where(key => key.StartsWith("ja:lexeme:")).Select(key => key["ja:lexeme:".Length..]).Order());
        var phrases = keys.Where(key => key.StartsWith("user:ja:phrase:")).ToArray();
        // Phrase items carry their composed English meaning as prompt text.
        Assert.Equal(["dog's book", "is eating"], (await _app.Get<IDistractorContentRepository>().GetItemsAsync(phrases, default)).Select(item => item.PromptText).Order());
        var id = (await _app.Get<ICurrentLearnerService>().GetCurrentAsync(default)).Id;
        await quests.SetSelectionAsync(id, quest.StableKey, "reading-only", true, default);
        Assert.Contains(new(id, quest.StableKey, "reading-only", true), await quests.GetSelectionsAsync(id, default));
        // Practice is limited to this quest's key, and every candidate is one of the imported
        // items.
        var practice = await quests.GetPracticeCandidatesAsync(id, [quest.StableKey], default);
        Assert.NotEmpty(practice);
        Assert.All(practice, candidate => Assert.Contains(candidate.LearningItemStableKey, keys));
    }

    [Fact]
    public async Task ImportFromAUrlGivesAUserQuestOfTheFilesWords()
    {
        var (screen, quests) = (_app.Get<BuildQuestViewModel>(), _app.Get<IQuestService>());
        screen.SubtitleUrl = new Uri(_server.BaseUri, "files/2012.ja.srt").ToString();
        await screen.ImportFromUrlCommand.ExecuteAsync(null);

        var quest = Assert.Single(await quests.GetAvailableQuestsAsync(default), q => q.StableKey == screen.ImportedQuest!.QuestStableKey);
        // The quest is named after the file name without ".srt".
        Assert.Equal("2012.ja", quest.Title);
        Assert.Equal(["ja:lexeme:ame", "ja:lexeme:ashita", "ja:lexeme:iku", "ja:lexeme:kawa", "ja:lexeme:kuruma"], quest.Items.Select(item => item.LearningItemStableKey).Order());
    }

    [Fact]
    public async Task ASubtitleWithNoKnownWordsImportsWithTheCountsSayingSo()
    {
        var screen = _app.Get<BuildQuestViewModel>();
        screen.SubtitleUrl = new Uri(_server.BaseUri, "files/menu.ja.srt").ToString();
        await screen.ImportFromUrlCommand.ExecuteAsync(null);

        var result = screen.ImportedQuest!;
        // Two cues give 4 tokens of 3 distinct forms; none is in the dictionary, so all 3 count as
        // unmatched and no phrase is found.
        Assert.Equal((2, 4, 3, 0, 3, 0), (result.CueCount, result.TokenCount, result.UniqueTokenCount, result.MatchedLexemeCount, result.UnmatchedTokenCount, result.MatchedPhraseCount));
        // The quest is still created, though empty, and the message says so.
        Assert.Equal("No known words were found in \"menu.ja\"; the quest is empty.", screen.StatusMessage);
    }

    [Fact]
    public async Task ParserGivesTimedCuesWithoutMarkupReadingsOrSpeakerNames()
    {
        var path = Path.Combine(_app.DeviceDirectory, "cues.srt");
        // Cue 1 is in italics, names a speaker in full-width brackets, gives a reading in brackets
        // after 犬 and holds an escaped ampersand on a second line; cue 2 uses a dot before its
        // milliseconds; cue 3 holds only empty markup.
        await File.WriteAllTextAsync(path, "1\n00:00:01,500 --> 00:00:03,000\n<i>（ケン）犬(いぬ)の本</i>\n&amp; 水\n\n2\n00:00:04.000 --> 00:00:05,250\nケンが来た\n\n3\n00:00:06,000 --> 00:00:07,000\n<b></b>");

        // Markup, reading and speaker are removed, the entity is decoded and the lines join with a
        // space; cue 2 loses the name ケン taken from cue 1, and the empty cue 3 is dropped.
        Assert.Equal(
            [new SubtitleCue(TimeSpan.FromSeconds(1.5), TimeSpan.FromSeconds(3), "犬の本 & 水"), new(TimeSpan.FromSeconds(4), TimeSpan.FromSeconds(5.25), "が来た")],
            await new SrtSubtitleTextParser().ParseCuesAsync(path));
    }

    [Fact]
    public void TokensOfACueGiveTheNounNoNounAndTeProgressivePhrasesWithTheirMeanings()
    {
        var analyzer = new JapaneseGrammarPhraseAnalyzer();

        // 猫が魚を yields no pattern, and each candidate found keeps its components' dictionary forms.
        var found = analyzer.FindCandidates(new KuromojiJapaneseTokenizer().Tokenize("犬の本です。猫が魚を食べている。"));

        Assert.Equal(
            [("犬の本", "ja:noun-no-noun", "犬+本"), ("食べている", "ja:verb-te-progressive", "食べる")],
            found.Select(c => (c.Surface, c.PatternCode, string.Join('+', c.ComponentDictionaryForms))));
        // Only the part of "book; volume" before the semicolon is used.
        Assert.Equal("dog's book", analyzer.ComposeMeaning(found[0], ["dog", "book; volume"], "en"));
        Assert.Equal("is eating", analyzer.ComposeMeaning(found[1], ["to eat"], "en"));
        // For "fr" no meaning is composed.
        Assert.Null(analyzer.ComposeMeaning(found[1], ["to eat"], "fr"));
    }

    [Fact]
    public async Task TokenDictionaryFormsResolveToTheWordsOfTheShippedDictionary()
    {
        var tokens = new KuromojiJapaneseTokenizer().Tokenize("先生は水を飲みます。テレビを見ている。ピザ！");

        var lexemes = _app.Get<ILexemeRepository>();
        // Tokens are resolved by dictionary form and category, and the result is keyed by
        // dictionary form.
        var resolved = await lexemes.ResolveStableKeysAsync(tokens.Select(token => new LexemeResolutionRequest(token.DictionaryForm, token.Category)).ToArray(), default);

        Assert.Equal(
            ["ja:lexeme:sensei", "ja:lexeme:mizu", "ja:lexeme:nomu", "ja:lexeme:terebi", "ja:lexeme:miru", null],
            tokens.Where(token => token.Role == TextTokenRole.Lexical).Select(token => resolved.GetValueOrDefault(token.DictionaryForm)));
        // An empty request list gives an empty result.
        Assert.Empty(await lexemes.ResolveStableKeysAsync(Array.Empty<LexemeResolutionRequest>(), default));
    }

    [Fact]
    public async Task SourceListsShowsWithEpisodesAndSavesTheBestFileAsUtf8OrSaysThereIsNone()
    {
        var source = _app.Get<ISubtitleSourceService>();

        var show = Assert.Single(await source.SearchAsync("river", "ja"));
        Assert.Equal((MediaFeatureType.TvShow, "River Town", 2022, true), (show.Type, show.Title, show.Year, show.HasTargetLanguageSubtitles));
        // One season with episodes 1 and 2, whose feature ids 2011 and 2012 are what downloads
        // take.
        Assert.Equal([(1, 2011L), (2, 2012L)], Assert.Single(show.Seasons).Episodes.Select(e => (e.EpisodeNumber, e.FeatureId)));
        var file = await source.DownloadBestSubtitleAsync(2012, "ja");
        // The file is saved as subtitles/<feature id>.<language>.srt under app data.
        Assert.Equal(Path.Combine(_app.Get<IApplicationStorage>().AppDataDirectory, "subtitles", "2012.ja.srt"), file.FilePath);
        Assert.Contains("明日は雨です。", await File.ReadAllTextAsync(file.FilePath));
        // No English file exists for the feature, so the call throws.
        await Assert.ThrowsAsync<InvalidOperationException>(() => source.DownloadBestSubtitleAsync(2012, "en"));
        using var unset = App(" ");
        // With a blank key the service call throws, while the screen in the next test reports it
        // as not set up.
        await Assert.ThrowsAsync<HttpRequestException>(() => unset.Get<ISubtitleSourceService>().SearchAsync("river", "ja"));
    }

    [Fact]
    public async Task SearchWithNoSourceConfiguredOrAnEmptyQuerySaysSo()
    {
        using var unset = App(" ");
        var screen = unset.Get<BuildQuestViewModel>();
        screen.Query = "dog";
        await screen.SearchCommand.ExecuteAsync(null);
        Assert.Equal("Subtitle search is not set up.", screen.StatusMessage);

        screen = _app.Get<BuildQuestViewModel>();
        screen.Query = "  ";
        await screen.SearchCommand.ExecuteAsync(null);
        // A query of only spaces gets a prompt message and no results.
        Assert.Equal("Type a film or show title to search.", screen.StatusMessage);
        Assert.Empty(screen.Results);
    }

    /// <summary>
    /// The app with the subtitle source pointed at the replacement server under the API key.
    /// </summary>
    private TestApp App(string apiKey) =>
        new(new Dictionary<string, string> { ["OpenSubtitles:BaseUrl"] = _server.ApiBaseUrl.ToString(), ["OpenSubtitles:ApiKey"] = apiKey });
}
