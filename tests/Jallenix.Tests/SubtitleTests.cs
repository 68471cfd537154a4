using Jallenix.Common.Configuration;
using Jallenix.DeviceStandIn;
using Jallenix.Japanese;
using Jallenix.Models.Content;
using Jallenix.OpenSubtitles;
using Jallenix.OpenSubtitlesServer;
using Jallenix.Platforms.Maui.Storage;
using Jallenix.Quests;
using Jallenix.ViewModels.Quests;
using Microsoft.Extensions.Logging.Abstractions;

namespace Jallenix.Tests;

public sealed class SubtitleTests : IAsyncLifetime
{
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
        Directory.Delete(_dir, recursive: true);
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

    private OpenSubtitlesService Source(string apiKey) =>
        new(_http, new OpenSubtitlesConfig { BaseUrl = _server.ApiBaseUrl.ToString(), ApiKey = apiKey }, _storage);

    private BuildQuestViewModel Screen(OpenSubtitlesService source, SubtitleQuestImportService importer) =>
        new(source, new SubtitleUrlDownloadService(_http, _storage), importer, NullLogger<BuildQuestViewModel>.Instance);
}
