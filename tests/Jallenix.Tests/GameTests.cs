/*
 * Drives the game screens and services end to end through a TestApp whose TimeProvider is a clock
 * moved by hand, so timed screens change only when a test advances the clock and calls TickAsync.
 * Most tests activate a quest, start a screen and tap choices or tiles by stable key. They then
 * read the learner's progress and confusion rows back from the repository. Helpers at the end find
 * which shown item is the target, solve math questions and swap in a fixed candidate list where a
 * test needs exact control over what is offered.
 */
using Jallenix.DeviceStandIn;
using Jallenix.Games;
using Jallenix.Interface.Data.Games;
using Jallenix.Interface.Data.Learning;
using Jallenix.Interface.Data.Quests;
using Jallenix.Interface.Games;
using Jallenix.Interface.Learning;
using Jallenix.Interface.Quests;
using Jallenix.Models.Games;
using Jallenix.Models.Learning;
using Jallenix.Models.Quests;
using Jallenix.Platforms.Maui.Pronunciation;
using Jallenix.ViewModels.Games;

namespace Jallenix.Tests;

/// <summary>
/// xUnit creates a new instance for every test, so each test gets its own TestApp, clock and
/// learner, which Dispose releases.
/// </summary>
public sealed class GameTests : IDisposable
{
    /// <summary>
    /// Key of the quest most game tests activate; its introduced items are the kana the screens
    /// draw from.
    /// </summary>
    private const string Hiragana = "ja:quest:hiragana";
    /// <summary>
    /// Registered in the app as its TimeProvider, so calling Advance here moves the time the
    /// screens measure.
    /// </summary>
    private readonly ManualTime _time = new();
    private readonly TestApp _app;
    private readonly ILearnerProgressRepository _progress;
    private readonly IDistractorContentRepository _content;
    private readonly Guid _id;

    public GameTests()
    {
        // Registering the instance rather than a type makes the app resolve this exact clock,
        // which the tests later move.
        _app = new TestApp(configure: services => services.AddSingleton<TimeProvider>(_time));
        (_progress, _content) = (_app.Get<ILearnerProgressRepository>(), _app.Get<IDistractorContentRepository>());
        // A constructor cannot await, so the current learner is fetched by blocking; every
        // progress lookup below is keyed by this id.
        _id = _app.Get<ICurrentLearnerService>().GetCurrentAsync(default).GetAwaiter().GetResult().Id;
    }

    public void Dispose() => _app.Dispose();

    [Fact]
    public void CatalogListsTheEightGamesBySortOrder()
    {
        // The list follows the catalog's sort order, not the alphabet, so adding or re-sorting a
        // game changes what this must list.
        Assert.Equal(["flashcards", "jallenix-review", "jallenix-match", "jallenix-math", "jallenix-drill", "jallenix-talk", "spell-it", "write-it"],
            _app.Get<IGameCatalog>().GetAvailableGames().Select(game => game.Code));
    }

    [Fact]
    public async Task FastFlashHidesWrongChoicesAsTimePassesAndScoresAnAnswerOrTheTimeout()
    {
        await ActivateAsync(Hiragana);
        var screen = _app.Get<FastFlashViewModel>();
        await screen.StartAsync();

        // The five introduced kana: the target and four wrong ones, hiragana of distinct sounds.
        var items = await _content.GetItemsAsync([.. Keys(screen.Choices)], default);
        // Counting distinct pronunciations among hiragana grapheme items shows the five shown keys
        // are kana that all sound different, not just five entries.
        Assert.Equal(5, items.Where(item => (item.ItemTypeCode, item.WritingSystemCode) == ("grapheme", "hiragana")).DistinctBy(item => item.PronunciationText).Count());
        // 25 s for four wrong choices: one goes every 6.25 s.
        _time.Advance(TimeSpan.FromSeconds(6.3));
        // The clock's timers never run, so TickAsync is what applies the 6.3 s; one full 6.25 s
        // step has passed, which hides one wrong choice and leaves four of five visible.
        await screen.TickAsync();
        Assert.Equal(4, screen.Choices.Count(choice => choice.IsVisible));
        var target = await TargetAsync(screen.PromptText, Keys(screen.Choices));
        await TapAsync(screen.Choices, target);

        // 4 visible: 400 points and 4 × 0.5 mastery, past the two-second bonus; only the answer stays shown.
        Assert.Equal((400, "Correct! +400", target), (screen.Score, screen.FeedbackText, Keys(screen.Choices.Where(choice => choice.IsVisible)).Single()));
        // Mastery 2 is the 4 × 0.5 award, with one correct and no incorrect reading answer
        // recorded.
        Assert.Equal((2m, 1L, 0L), await ProgressAsync(target));

        await screen.NextCommand.ExecuteAsync(null);
        target = await TargetAsync(screen.PromptText, Keys(screen.Choices));
        // Any shown key other than the target is wrong; the first one is taken so the confusion
        // row can be checked against it.
        var wrong = Keys(screen.Choices).First(key => key != target);
        await TapAsync(screen.Choices, wrong);
        // A miss adds nothing to the score, leaves mastery at zero and counts one incorrect answer
        // on the new target.
        Assert.Equal((400, (0m, 0L, 1L)), (screen.Score, await ProgressAsync(target)));
        Assert.Equal(wrong, await ConfusedWithAsync(target));

        await screen.NextCommand.ExecuteAsync(null);
        // 30 s passes the whole 25 s hiding window, so the tick ends the round unanswered with the
        // timeout message.
        _time.Advance(TimeSpan.FromSeconds(30));
        await screen.TickAsync();
        Assert.Equal((true, "Time's up!"), (screen.HasAnswered, screen.FeedbackText));
    }

    [Fact]
    public async Task ReviewRatesTheAnswerByResponseTimeAndShowsTheStudyCardAfterAMiss()
    {
        await ActivateAsync(Hiragana);
        var screen = _app.Get<JallenixReviewViewModel>();
        await screen.StartAsync();

        // The target and four wrong kana make five choices.
        Assert.Equal(5, screen.Choices.Count);
        var target = await TargetAsync(screen.PromptText, Keys(screen.Choices));
        // A 10 s answer falls between the 7 s and 15 s points of the rating table below, so the
        // rating is 3 and mastery rises by 3.
        _time.Advance(TimeSpan.FromSeconds(10));
        await TapAsync(screen.Choices, target);
        Assert.Equal((3, null), (screen.Rating, screen.StudyCard));
        Assert.Equal((3m, 1L, 0L), await ProgressAsync(target));

        // Reading rounds alternate direction: the kana is now the prompt, the romaji the choices.
        await screen.NextCommand.ExecuteAsync(null);
        target = await TargetAsync(screen.PromptText, Keys(screen.Choices));
        var item = (await _content.GetItemAsync(target, default))!;
        // Tapping any key but the target is a miss, rated 1, which leaves mastery at zero and
        // opens the study card.
        await TapAsync(screen.Choices, Keys(screen.Choices).First(key => key != target));
        // With the direction flipped, the prompt is the item's AnswerText, and the study card
        // pairs that text with its PromptText as the explanation.
        Assert.Equal((item.AnswerText, 1, item.AnswerText, item.PromptText), (screen.PromptText, screen.Rating, screen.StudyCard!.StudyTargetText, screen.StudyCard.StudyExplanationText));
        Assert.Equal((0m, 0L, 1L), await ProgressAsync(target));

        // Traced points: 3 s rates 5, 3.5 s and 7 s rate 4, 15 s rates 3, 30 s rates 2 and 31 s
        // rates 1.
        Assert.Equal([5, 4, 4, 3, 2, 1], new[] { 3, 3.5, 7, 15, 30, 31 }.Select(seconds => JallenixReviewGameService.GetRecallRating(TimeSpan.FromSeconds(seconds))));
    }

    [Fact]
    public async Task MatchScoresEachPairAttemptAndRecordsThemWhenAllAreMatched()
    {
        await ActivateAsync(Hiragana);
        var screen = _app.Get<JallenixMatchViewModel>();
        await screen.StartAsync();

        // Both columns hold the same keys, so each testing tile has exactly one matching
        // definition tile; sorting ignores the order they are shown in.
        Assert.Equal(screen.TestingTiles.Select(tile => tile.StableKey).Order(), screen.DefinitionTiles.Select(tile => tile.StableKey).Order());
        // other is a definition tile whose key differs from the first testing tile's, so selecting
        // the two is a deliberate miss.
        var (first, other) = (screen.TestingTiles[0], screen.DefinitionTiles.First(tile => tile.StableKey != screen.TestingTiles[0].StableKey));
        await first.SelectCommand.ExecuteAsync(null);
        await other.SelectCommand.ExecuteAsync(null);
        // The miss costs 5 points at once, before any pair is matched.
        Assert.Equal(-5m, screen.Score);
        await MatchAllAsync(screen);

        // Pairs earn the unmatched count, 5 + 4 + 3 + 2 + 1, less 5 for the miss.
        Assert.Equal((true, 10m), (screen.HasAnswered, screen.Score));
        // The miss came while mastery was still zero and could not push it lower, so only the
        // later 5-point pair award shows, beside one correct and one incorrect answer.
        Assert.Equal((5m, 1L, 1L), await ProgressAsync(first.StableKey));
        // The wrongly picked definition is recorded as the first item's only confusion.
        Assert.Equal(other.StableKey, await ConfusedWithAsync(first.StableKey));
        // The last testing tile is matched when one pair is left, so it earns 1.
        Assert.Equal((1m, 1L, 0L), await ProgressAsync(screen.TestingTiles[^1].StableKey));

        // A scaled award is floored: 3 unmatched at half earn 1, the last pair 0; a miss costs 5.
        var half = new JallenixMatchRound(_id, [new("a", "あ", "a", "あ"), new("i", "い", "i", "い"), new("u", "う", "u", "う")], [], [], 30, "reading", 0.5m);
        var match = _app.Get<IJallenixMatchGameService>();
        // 3 × 0.5 = 1.5 floors to 1 and 1 × 0.5 = 0.5 floors to 0, while the mismatched a/i
        // attempt costs the full 5 whatever the scale.
        Assert.Equal([1m, 0m, -5m], [(await match.RecordAttemptAsync(half, "a", "a", 3, default)).MasteryChange,
            (await match.RecordAttemptAsync(half, "a", "a", 1, default)).MasteryChange, (await match.RecordAttemptAsync(half, "a", "i", 2, default)).MasteryChange]);
    }

    [Fact]
    public async Task MatchFillsTheRoundFromAnotherItemTypeWhenTheFirstPickedTypeIsShort()
    {
        // Retention items are drawn oldest first, so the never-practised word comes before the five kana.
        string[] kana = [.. new[] { "3042", "3044", "3046", "3048", "304a" }.Select(code => $"ja:grapheme:{code}")];
        // A separate app whose practice provider offers exactly one word, followed by the five
        // kana, all for reading.
        using var app = new TestApp(configure: services => services.AddSingleton<IPracticeProvider>(new Provider([
            new("system:retain-knowledge", "ja:lexeme:san", "reading", 0, null, 1, 1, 1), .. kana.Select(key => new PracticeCandidate("system:retain-knowledge", key, "reading", 0, DateTimeOffset.UtcNow, 1, 1, 1))])));
        var round = await app.Get<IJallenixMatchGameService>().CreateRoundAsync(_id, ["reading"], false, default);
        // Only the five kana end up in the round: the word's type has too few items, and the word
        // is not mixed in with them.
        Assert.Equal(kana, round!.Items.Select(item => item.LearningItemStableKey).Order());
    }

    [Fact]
    public async Task MathRecordsOnlyARightAnswerForEveryNumeralInTheEquation()
    {
        // No quest is activated: the math screen works from the numeral systems, and it is left
        // out of the empty-state test.
        var screen = _app.Get<JallenixMathViewModel>();
        await screen.StartAsync();

        Assert.Equal(["ja:numbers:kanji", "ja:numbers:hiragana", "ja:numbers:katakana"], screen.NumberSystems.Select(system => system.Code));
        // The answer is solved from the question text, so a choice can be picked wrong or right on
        // purpose.
        var (answer, _) = Solve(screen);
        await screen.Choices.First(choice => choice.Value != answer).SelectCommand.ExecuteAsync(null);
        // After a wrong pick the score counts one question with none correct, and exactly one
        // choice is flagged as the right answer.
        Assert.Equal(("0 / 1 correct", answer), (screen.ScoreText, screen.Choices.Single(choice => choice.IsCorrectAnswer).Value));
        // A wrong answer records no progress at all, not even an incorrect count.
        Assert.Empty(await _progress.GetAllProgressAsync(_id, default));

        screen.NextQuestionCommand.Execute(null);
        (answer, var keys) = Solve(screen);
        await screen.Choices.Single(choice => choice.Value == answer).SelectCommand.ExecuteAsync(null);
        // The total carries over from the first question, so a right answer now reads 1 of 2.
        Assert.Equal("1 / 2 correct", screen.ScoreText);
        var progress = await _progress.GetAllProgressAsync(_id, default);
        // Every distinct grapheme key of both operands and the answer gets a row, and no other key
        // does.
        Assert.Equal(keys.Order(), progress.Select(row => row.LearningItem.StableKey).Order());
        // Each row is for reading, with mastery 1 and one correct answer.
        Assert.All(progress, row => Assert.Equal(("reading", 1m, 1L), (row.SkillCode, row.MasteryPercent, row.CorrectCount)));
    }

    [Fact]
    public async Task SpellItSpeaksAListeningRoundAndScoresTheTappedTilesInOrder()
    {
        // The listening-only option makes the screen speak the target instead of showing it.
        await ActivateAsync(Hiragana, "listening-only");
        // The cast exposes the engine's Spoken queue; each round's spoken text is dequeued from it
        // to learn the answer.
        var (screen, voice) = (_app.Get<SpellItViewModel>(), (StandInTextToSpeechEngine)_app.Get<ITextToSpeechEngine>());
        await screen.StartAsync();

        // A listening round offers twenty tiles, and its prompt is just Listen.
        Assert.Equal(("Listen", 20), (screen.PromptText, screen.Tiles.Count));
        Assert.True(voice.Spoken.TryDequeue(out var spoken));
        // Any tile whose text differs from the spoken text is wrong.
        await screen.TapTileCommand.ExecuteAsync(screen.Tiles.First(tile => tile.Text != spoken.Text));
        Assert.Equal($"The answer is {spoken.Text}", screen.FeedbackText);
        // The miss is recorded on the listening skill of the spoken kana's key, with one incorrect
        // answer.
        Assert.Equal((0m, 0L, 1L), await ProgressAsync(KanaKey(spoken.Text), "listening"));

        await screen.NextCommand.ExecuteAsync(null);
        Assert.True(voice.Spoken.TryDequeue(out spoken));
        // Single also asserts that exactly one tile carries the spoken text.
        await screen.TapTileCommand.ExecuteAsync(screen.Tiles.Single(tile => tile.Text == spoken.Text));
        // A listening round counts for reading too.
        Assert.Equal("Correct!", screen.FeedbackText);
        // Both skills get the same mastery of 5 and one correct answer.
        Assert.Equal([(5m, 1L, 0L), (5m, 1L, 0L)], [await ProgressAsync(KanaKey(spoken.Text), "listening"), await ProgressAsync(KanaKey(spoken.Text))]);

        // A round built by hand with two tiles, so CompleteRoundAsync can be checked apart from
        // the screen.
        var inu = new SpellItRound(_id, "ja:lexeme:inu", "lexeme", "reading", "犬", "dog", "いぬ", "hiragana", ["い", "ぬ"], []);
        var spelling = _app.Get<ISpellItGameService>();
        // The same tiles in reverse order are wrong: only the exact tile sequence counts.
        Assert.False((await spelling.CompleteRoundAsync(inu, ["ぬ", "い"], default)).IsCorrect);
        Assert.True((await spelling.CompleteRoundAsync(inu, ["い", "ぬ"], default)).IsCorrect);
    }

    [Fact]
    public async Task WriteItShowsTheStrokesOfTheLearnersCharactersInOrderThenTheNextOne()
    {
        // The numbers quest supplies the numeral characters whose strokes the screen lists.
        await ActivateAsync("ja:quest:numbers");
        var screen = _app.Get<WriteItViewModel>();
        await screen.StartAsync();

        // Strokes are listed by Order; the first character has a single stroke.
        Assert.Equal(("一", "1"), (screen.Round!.Text, string.Join(",", screen.Strokes.Select(stroke => stroke.Order))));
        // One stroke is traced before moving on; the next round then lists its three strokes as
        // 1,2,3.
        screen.TraceStrokeCommand.Execute(null);
        await screen.NextCommand.ExecuteAsync(null);
        Assert.Equal(("三", "1,2,3"), (screen.Round!.Text, string.Join(",", screen.Strokes.Select(stroke => stroke.Order))));
    }

    [Fact]
    public async Task DrillStudiesFiveItemsThenPlaysThemThroughReviewFastFlashReviewFastFlashAndMatch()
    {
        await ActivateAsync(Hiragana);
        var drill = _app.Get<JallenixDrillViewModel>();
        await drill.StartAsync();

        var keys = drill.StudyItems.Select(item => item.StableKey).ToArray();
        // The drill opens in the study stage with five distinct items.
        Assert.Equal((JallenixDrillStage.Study, 5), (drill.Stage, keys.Distinct().Count()));
        // Finishing study moves the drill into its first game; CurrentGame is null once the drill
        // completes, which ends the loop below.
        await drill.FinishStudyCommand.ExecuteAsync(null);
        var stages = new List<JallenixDrillStage>();
        // Each stage plays the studied items in order.
        for (var round = 0; drill.CurrentGame is { } game; round++)
        {
            stages.Add(drill.Stage);
            // round % 5 maps each of the 20 tapped rounds to the studied key at that position; the
            // last game is the match, where every tile is paired.
            await (game switch
            {
                JallenixReviewViewModel review => TapAsync(review.Choices, keys[round % 5]),
                FastFlashViewModel fastFlash => TapAsync(fastFlash.Choices, keys[round % 5]),
                _ => MatchAllAsync((JallenixMatchViewModel)game)
            });
            // The game's NextCommand advances the drill as well as the game.
            await game.NextCommand.ExecuteAsync(null);
        }

        // 21 games: five rounds in each of the two JallenixReview and two fast-flash stages, plus
        // one match.
        Assert.Equal((JallenixDrillStage.Complete, 21), (drill.Stage, stages.Count));
        Assert.Equal([JallenixDrillStage.FirstReview, JallenixDrillStage.FirstFastFlash, JallenixDrillStage.SecondReview, JallenixDrillStage.SecondFastFlash, JallenixDrillStage.FinalMatch], stages.Distinct());
        foreach (var key in keys)
        {
            // Each key is answered correctly by four taps and once more in the match, five in all.
            Assert.Equal(5L, (await ProgressAsync(key)).Correct);
        }
    }

    [Fact]
    public async Task WithNoActiveQuestEveryScreenShowsNothingToPractise()
    {
        // The math screen is not listed; it needs no quest.
        foreach (GameScreenViewModel screen in new GameScreenViewModel[] { _app.Get<FastFlashViewModel>(), _app.Get<JallenixReviewViewModel>(), _app.Get<JallenixMatchViewModel>(),
            _app.Get<SpellItViewModel>(), _app.Get<WriteItViewModel>(), _app.Get<JallenixDrillViewModel>() })
        {
            await screen.StartAsync();
            // The type name is the failure message, so a failure names the screen that was not
            // empty.
            Assert.True(screen.IsEmpty, screen.GetType().Name);
            Assert.StartsWith("Nothing to", screen.StatusMessage);
        }
    }

    [Fact]
    public async Task SelectorDrawsTheWeakestItemFirstConsumesPicksAndRecyclesThemWhenAllAreUsed()
    {
        // strong carries 100 and a timestamp where weak carries 0 and null; the fixed seed makes
        // the weighted draws repeatable.
        var selector = new PracticeItemSelector(new Provider([new("q", "strong", "reading", 100, DateTimeOffset.UtcNow, 1, 1, 1), new("q", "weak", "reading", 0, null, 2, 1, 1)]),
            TimeProvider.System, new Random(7));
        // Each request asks for one reading item.
        var request = new PracticeSelectionRequest(Guid.NewGuid(), ["reading"], [], 1);
        var picks = new List<string>();
        for (var i = 0; i < 3; i++)
        {
            // All three draws use the same selector, so picks consumed by earlier draws shape the
            // later ones.
            picks.Add((await selector.SelectAsync(request, default)).Single().LearningItemStableKey);
        }

        // Weights 101² + 5000 against 1; a pick is consumed until every item has been.
        Assert.Equal(["weak", "strong", "weak"], picks);
    }

    [Fact]
    public async Task SelectorStillShowsLiveItemsARefillKeepsThoughTheProviderNoLongerOffersThem()
    {
        // A mutable list handed to the provider by reference, so changing it changes what later
        // calls return.
        List<PracticeCandidate> offered = [new("q", "ja:grapheme:3042", "reading", 0, null, 1, 1, 1), new("q", "ja:grapheme:3044", "reading", 0, null, 2, 1, 1)];
        using var app = new TestApp(configure: services => services.AddSingleton<IPracticeProvider>(new Provider(offered)));
        var selector = app.Get<PracticeItemSelector>();
        // One of the two offered items is drawn and consumed.
        var first = Assert.Single(await selector.SelectAsync(new(_id, ["reading"], [], 1), default)).LearningItemStableKey;
        // The refill no longer offers the live item left over, only a new one.
        offered.Clear();
        offered.Add(new("q", "ja:grapheme:3046", "reading", 0, null, 3, 1, 1));
        // Refresh makes the selector ask the provider again for this learner.
        selector.Refresh(_id);

        var left = first == "ja:grapheme:3042" ? "ja:grapheme:3044" : "ja:grapheme:3042";
        // Asking for five returns only the two the pool holds: the unconsumed original and the
        // newly offered item, never the consumed first pick.
        Assert.Equal(new[] { left, "ja:grapheme:3046" }.Order(), (await selector.SelectAsync(new(_id, ["reading"], [], 5), default)).Select(pick => pick.LearningItemStableKey).Order());
    }

    [Fact]
    public async Task DistractorsKeepTheTargetsTypeAndWritingSystemAndDropEqualSoundsAndSmallForms()
    {
        // 三 and 山 both read サン, さん is a word, ぁ a small kana.
        string[] keys = ["ja:grapheme:4e09", "ja:grapheme:5c71", "ja:grapheme:4e8c", "ja:lexeme:san", "ja:grapheme:3041"];
        // A user quest holding the five keys in that order, saved and then activated, so
        // distractors are drawn from it.
        await _app.Get<IUserQuestRepository>().UpsertAsync(new QuestDefinition("user:ja:mine", "ja", "Mine", null, 1, true, [.. keys.Select((key, index) => new QuestItem(key, index + 1))], []), default);
        await ActivateAsync("user:ja:mine");

        // The bool sets the small-form option of the request; the result is the distractor keys.
        async Task<IEnumerable<string>> DistractorsAsync(string target, bool small) =>
            (await _app.Get<IDistractorService>().GetDistractorsAsync(new(_id, target, "reading", 9, [], null, new(small)), default)).Select(distractor => distractor.LearningItemStableKey);
        // For 三 only 4e8c survives: 山 shares its sound, the word is another item type and the
        // small kana another writing system.
        Assert.Equal(["ja:grapheme:4e8c"], await DistractorsAsync("ja:grapheme:4e09", false));
        // A target outside the quest gets nothing while small forms are excluded, because the
        // quest's only kana of that script is the small one.
        Assert.Empty(await DistractorsAsync("ja:grapheme:3042", false));
        // Allowing small forms lets that small kana through.
        Assert.Equal(["ja:grapheme:3041"], await DistractorsAsync("ja:grapheme:3042", true));
    }

    /// <summary>
    /// Activates with the reading-only option unless a test passes another.
    /// </summary>
    private Task ActivateAsync(string quest, string option = "reading-only") => _app.Get<IQuestService>().SetSelectionAsync(_id, quest, option, true, default);

    /// <summary>
    /// A missing progress row reads as (0, 0, 0), the same as a row of zeros, so these checks
    /// cannot tell the two apart.
    /// </summary>
    private async Task<(decimal Mastery, long Correct, long Incorrect)> ProgressAsync(string key, string skill = "reading") =>
        await _progress.GetProgressAsync(_id, new LearningItemReference(key), skill, default) is { } row ? (row.MasteryPercent, row.CorrectCount, row.IncorrectCount) : default;

    /// <summary>
    /// Asserts the item has exactly one reading confusion and returns the key it was confused with.
    /// </summary>
    private async Task<string> ConfusedWithAsync(string key) =>
        Assert.Single(await _progress.GetConfusionsAsync(_id, new(key), "reading", default)).ConfusedWithItem.StableKey;

    /// <summary>
    /// Builds a grapheme key from the lowercase hexadecimal code of the text's first UTF-16 unit,
    /// the same form as the literal grapheme keys here.
    /// </summary>
    private static string KanaKey(string kana) => $"ja:grapheme:{(int)kana[0]:x}";

    private static IEnumerable<string> Keys(IEnumerable<FastFlashChoiceViewModel> choices) => choices.Select(choice => choice.StableKey);
    private static IEnumerable<string> Keys(IEnumerable<JallenixReviewChoiceViewModel> choices) => choices.Select(choice => choice.StableKey);

    /// <summary>
    /// Single throws if no choice or several carry the key, so tapping a key that is not shown
    /// fails the test.
    /// </summary>
    private static Task TapAsync(IEnumerable<FastFlashChoiceViewModel> choices, string key) => choices.Single(choice => choice.StableKey == key).SelectCommand.ExecuteAsync(null);

    private static Task TapAsync(IEnumerable<JallenixReviewChoiceViewModel> choices, string key) => choices.Single(choice => choice.StableKey == key).SelectCommand.ExecuteAsync(null);

    /// <summary>
    /// Pairs each testing tile with the definition of the same key, in testing-tile order; in the
    /// drill this completes the match stage.
    /// </summary>
    private static async Task MatchAllAsync(JallenixMatchViewModel screen)
    {
        foreach (var tile in screen.TestingTiles)
        {
            await tile.SelectCommand.ExecuteAsync(null);
            await screen.DefinitionTiles.Single(definition => definition.StableKey == tile.StableKey).SelectCommand.ExecuteAsync(null);
        }
    }

    /// <summary>
    /// The shown item whose learner-language or target-language text is the prompt.
    /// </summary>
    private async Task<string> TargetAsync(string prompt, IEnumerable<string> keys) =>
        (await _content.GetItemsAsync([.. keys], default)).Single(item => item.PromptText == prompt || item.AnswerText == prompt).StableKey;

    /// <summary>
    /// The answer of the shown equation and the numeral keys of its operands and answer.
    /// </summary>
    private static (int, string[]) Solve(JallenixMathViewModel screen)
    {
        // The selected system's numerals give both the text to look up and each numeral's value.
        var numbers = screen.SelectedNumberSystem!.Numbers;
        // The question is three space-separated parts: first operand, operator, second operand.
        var parts = screen.QuestionText.Split(' ');
        var (first, second) = (numbers.Single(number => number.Text == parts[0]), numbers.Single(number => number.Text == parts[2]));
        // Any operator other than + is taken as subtraction; for example 7 - 3 gives 4.
        var answer = parts[1] == "+" ? first.Value + second.Value : first.Value - second.Value;
        // The keys of both operands and the answer are flattened and deduplicated, so numerals
        // sharing a grapheme yield it once; Single also requires the answer to be in the system.
        return (answer, [.. new[] { first, second, numbers.Single(number => number.Value == answer) }.SelectMany(number => number.LearningItemStableKeys).Distinct()]);
    }

    /// <summary>
    /// A clock the test moves by hand; its timers never fire, so the screens tick only when told.
    /// </summary>
    private sealed class ManualTime : TimeProvider, ITimer
    {
        /// <summary>
        /// Elapsed time in ticks, starting at zero.
        /// </summary>
        private long _ticks;

        public void Advance(TimeSpan time) => _ticks += time.Ticks;
        public override long GetTimestamp() => _ticks;
        /// <summary>
        /// One timestamp unit per tick, so the base class turns timestamp differences straight into
        /// TimeSpan ticks.
        /// </summary>
        public override long TimestampFrequency => TimeSpan.TicksPerSecond;
        /// <summary>
        /// Returning this object drops the callback, and Change only reports success.
        /// </summary>
        public override ITimer CreateTimer(TimerCallback callback, object? state, TimeSpan dueTime, TimeSpan period) => this;
        public bool Change(TimeSpan dueTime, TimeSpan period) => true;
        public void Dispose() { }
        public ValueTask DisposeAsync() => default;
    }

    /// <summary>
    /// Returns the same list on every call, whatever skills or count are asked for.
    /// </summary>
    private sealed class Provider(IReadOnlyList<PracticeCandidate> candidates) : IPracticeProvider
    {
        public Task<IReadOnlyList<PracticeCandidate>> GetCandidatesAsync(Guid learnerProfileId, IReadOnlyCollection<string> skills, int count, CancellationToken cancellationToken) =>
            Task.FromResult(candidates);
    }
}
