/*
 * Tests the quest layer on a fresh TestApp per test: listing quests with their skill options,
 * activating quests and toggling skills, renaming and deleting user quests, study cards, option
 * normalisation, the introduction window and background maintenance. Each test works through the
 * quest service, the SQLite quest repository and the learner progress repository, all resolved
 * once in the constructor together with the current learner's id. Activating a quest is what
 * introduces its first items into progress, so most tests check progress rows after changing
 * selections. AddUserQuestAsync writes a user quest whose items are ranked in the order given.
 */
using Jallenix.Data.Quests;
using Jallenix.Interface.Data.Learning;
using Jallenix.Interface.Data.Quests;
using Jallenix.Interface.Learning;
using Jallenix.Interface.Quests;
using Jallenix.Models.Quests;
using Jallenix.ViewModels.Home;
using Jallenix.ViewModels.Quests;
using Jallenix.ViewModels.Study;
using Microsoft.Data.Sqlite;

namespace Jallenix.Tests;

public sealed class QuestTests : IDisposable
{
    private const string Hiragana = "ja:quest:hiragana";
    private readonly TestApp _app = new();
    private readonly IQuestService _quests;
    private readonly SqliteQuestRepository _repository;
    private readonly ILearnerProgressRepository _progress;
    private readonly Guid _id;

    public QuestTests()
    {
        (_quests, _repository, _progress) = (_app.Get<IQuestService>(), _app.Get<SqliteQuestRepository>(), _app.Get<ILearnerProgressRepository>());
        // A constructor cannot await, so the learner lookup is blocked on, and every test then
        // works with this one learner.
        _id = _app.Get<ICurrentLearnerService>().GetCurrentAsync(default).GetAwaiter().GetResult().Id;
    }

    public void Dispose() => _app.Dispose();

    [Fact]
    public async Task QuestsListShowsBuiltInAndUserQuestsWithTheirOptionsAndWhetherActive()
    {
        await AddUserQuestAsync("user:ja:mine", "ja:lexeme:inu");
        // Stored before loading, so the list must reflect a selection that already exists.
        await _quests.SetSelectionAsync(_id, Hiragana, "listening-only", true, default);
        var quests = _app.Get<QuestsViewModel>();

        await quests.LoadAsync();

        Assert.Null(quests.ErrorMessage);
        // Built-in quests come first, the user quest "Mine" after them, and Retain Knowledge last.
        Assert.Equal(["Hiragana", "Katakana", "Numbers", "Everyday Words", "Travel Phrases", "Mine", "Retain Knowledge"], quests.Cards.Select(card => card.Title));
        var hiragana = quests.Cards[0];
        Assert.Equal("The 46 basic hiragana, the first Japanese script to learn.", hiragana.Description);
        Assert.Equal((true, "listening-only"), (hiragana.IsActive, hiragana.SelectedOptionCode));
        // "listening-only" maps to the listening box checked and the reading box unchecked.
        Assert.Equal([("reading", false), ("listening", true)], hiragana.Skills.Select(skill => (skill.SkillCode, skill.IsSelected)));
        Assert.All(quests.Cards.Skip(1), card => Assert.False(card.IsActive));
        Assert.Equal(["Reading", "Listening"], quests.Cards[5].Skills.Select(skill => skill.DisplayName));
        // Retain Knowledge shows no skill boxes.
        Assert.False(quests.Cards[6].ShowSkills);
    }

    [Fact]
    public async Task ActivatingAQuestIntroducesItsFirstItemsAndSkillChangesAreSavedOrRefused()
    {
        var quests = _app.Get<QuestsViewModel>();
        var home = _app.Get<HomeViewModel>();
        await quests.LoadAsync();
        var card = quests.Cards.Single(card => card.StableKey == Hiragana);
        var (reading, listening) = (card.Skills[0], card.Skills[1]);

        // Activating with no option chosen stores the default, reading-only.
        await card.SetActiveAsync(true);
        await home.RefreshAsync();

        Assert.Equal(new LearnerQuestSelection(_id, Hiragana, "reading-only", true), Assert.Single(await _quests.GetSelectionsAsync(_id, default)));
        // [12..] drops the 12-character "ja:grapheme:" prefix; activation introduced the first
        // five hiragana items, which the progress text reports as 5 of 46.
        Assert.Equal(["3042", "3044", "3046", "3048", "304a"], (await _progress.GetAllProgressAsync(_id, default)).Select(row => row.LearningItem.StableKey[12..]).Order());
        Assert.True(home.IsLearningAvailable);
        Assert.Equal("Introduced: 5 of 46", reading.ProgressText);
        Assert.Contains(card.SkillProgress, skill => skill.MasteryToolTip == "Mastered: 0 of 46");

        // Checking listening turns reading-only into reading-listening, and unchecking reading
        // then leaves listening-only.
        await listening.ToggleCommand.ExecuteAsync(null);
        Assert.Equal("reading-listening", (await _quests.GetSelectionsAsync(_id, default))[0].SelectedOptionCode);
        Assert.Equal("Introduced: 5 of 46", listening.ProgressText);
        await reading.ToggleCommand.ExecuteAsync(null);
        Assert.Equal(("listening-only", false, true), (card.SelectedOptionCode, reading.IsSelected, listening.IsSelected));

        // No option is left when the last skill is unchecked: refused, the box and the stored choice stay.
        await listening.ToggleCommand.ExecuteAsync(null);
        Assert.NotNull(card.ErrorMessage);
        Assert.True(listening.IsSelected);
        Assert.Equal("listening-only", (await _quests.GetSelectionsAsync(_id, default))[0].SelectedOptionCode);

        // Deactivating keeps the selection row with IsActive false, and the home screen then has
        // nothing to learn.
        await card.SetActiveAsync(false);
        await home.RefreshAsync();
        Assert.False((await _quests.GetSelectionsAsync(_id, default))[0].IsActive);
        Assert.False(home.IsLearningAvailable);
    }

    [Fact]
    public async Task QuestSettingsRenameAndDeleteUserQuestsKeepingItemsOtherQuestsHold()
    {
        var settings = _app.Get<QuestSettingsViewModel>();
        await settings.LoadAsync(Hiragana);
        settings.Title = "Mine";
        // Renaming a built-in quest is ignored, so its title stays.
        await settings.RenameCommand.ExecuteAsync(null);
        Assert.Equal("Hiragana", (await _repository.GetAsync(Hiragana, default))!.Title);

        await AddUserQuestAsync("user:ja:mine", "ja:lexeme:inu");
        await settings.LoadAsync("user:ja:mine");
        // A blank title is not saved, and a padded one is trimmed both on screen and in storage.
        settings.Title = " ";
        await settings.RenameCommand.ExecuteAsync(null);
        Assert.Equal("Mine", (await _repository.GetUserAsync("user:ja:mine", default))!.Title);
        settings.Title = " Kept ";
        await settings.RenameCommand.ExecuteAsync(null);
        Assert.Equal(("Kept", "Kept"), (settings.Title, (await _repository.GetUserAsync("user:ja:mine", default))!.Title));

        // The second delete with removal meets the first one's temp table on the pooled connection.
        foreach (var removeLowMastery in new[] { true, true, false })
        {
            // The quest is recreated on each pass because the delete removes it, and activating it
            // introduces both items.
            await AddUserQuestAsync("user:ja:mine", "ja:grapheme:3042", "ja:grapheme:5c71");
            await _quests.SetSelectionAsync(_id, "user:ja:mine", "reading-only", true, default);
            await settings.LoadAsync("user:ja:mine");
            settings.RemoveLowMasteryItems = removeLowMastery;

            // Shows the view model's message if the delete reports failure.
            Assert.True(await settings.DeleteAsync(), settings.Message);

            Assert.Null(await _repository.GetUserAsync("user:ja:mine", default));
            // Deleting the quest also removes the learner's selection of it.
            Assert.Empty(await _quests.GetSelectionsAsync(_id, default));
            // あ belongs to the hiragana quest too, so its progress stays.
            Assert.Equal(removeLowMastery ? ["ja:grapheme:3042"] : ["ja:grapheme:3042", "ja:grapheme:5c71"],
                (await _progress.GetAllProgressAsync(_id, default)).Select(row => row.LearningItem.StableKey).Order());
        }
    }

    [Fact]
    public async Task StudyCardsShowTheActiveQuestsItemsWithImageAndMasteryPerSkill()
    {
        await AddUserQuestAsync("user:ja:mine", "ja:grapheme:5c71", "ja:lexeme:inu");
        await _quests.SetSelectionAsync(_id, "user:ja:mine", "reading-only", true, default);
        // Only 犬 gets a reading mastery of 60.
        await _progress.SaveCurrentStateAsync(new(_id, new("ja:lexeme:inu"), SkillCodes.Reading, 60, 3, 0, DateTimeOffset.UtcNow, null, null), [], default);

        var study = _app.Get<StudyViewModel>();
        await study.LoadAsync();

        Assert.Null(study.ErrorMessage);
        // Cards follow the quest's item order.
        Assert.Equal(["ja:grapheme:5c71", "ja:lexeme:inu"], study.Cards.Select(card => card.StableKey));
        var (mountain, dog) = (study.Cards[0], study.Cards[1]);
        Assert.Equal("山", mountain.TargetText);
        Assert.EndsWith("ja_grapheme_5c71.png", mountain.ImagePath);
        Assert.Equal(("犬", "dog", "いぬ", 60m), (dog.TargetText, dog.ExplanationText, dog.PronunciationText, dog.MasteryPercent));
        // A skill with no mastery value shows "-%", and only 山 has a packaged image.
        Assert.Equal(("Reading 60%", "Listening -%", false), (dog.ReadingMasteryText, dog.ListeningMasteryText, dog.HasImage));
    }

    [Fact]
    public async Task OptionsDropSpeakingAndStoredCodesAreNormalised()
    {
        // Index 0 is the hiragana quest; its options list no speaking variant, and reading-only is
        // the default.
        var hiragana = (await _quests.GetAvailableQuestsAsync(default))[0];
        Assert.Equal([("reading-only", "Reading Only", true), ("listening-only", "Listening Only", false), ("reading-listening", "Reading + Listening", false)],
            hiragana.Options.Select(option => (option.Code, option.DisplayName, option.IsDefault)));

        // A code that includes speaking is saved without it.
        await _quests.SetSelectionAsync(_id, Hiragana, "reading-listening-speaking", true, default);
        // Written straight to the repository, past the service, so normalisation must also happen
        // on reading: speaking-only comes back as the default reading-only.
        await _app.Get<ILearnerQuestRepository>().UpsertAsync(new(_id, "ja:quest:katakana", "speaking-only", false), default);

        Assert.Equal([(Hiragana, "reading-listening"), ("ja:quest:katakana", "reading-only")],
            (await _quests.GetSelectionsAsync(_id, default)).Select(selection => (selection.QuestStableKey, selection.SelectedOptionCode)));
        // A code naming an unknown skill throws instead of being normalised.
        await Assert.ThrowsAsync<ArgumentException>(() => _quests.SetSelectionAsync(_id, Hiragana, "writing-only", true, default));
    }

    [Fact]
    public async Task IntroductionsStayWithinTheWindowAcrossQuestsAndFollowMastery()
    {
        await _quests.SetSelectionAsync(_id, Hiragana, "reading-only", true, default);
        await _quests.SetSelectionAsync(_id, "ja:quest:numbers", "reading-only", true, default);
        // Two active quests still give 5 rows in all, so the window spans quests rather than each
        // quest.
        Assert.Equal(5, (await _progress.GetAllProgressAsync(_id, default)).Count);

        // Lifting one item to the introduction mastery frees one place in the window.
        await _progress.SaveCurrentStateAsync(new(_id, new("ja:grapheme:3042"), SkillCodes.Reading, 20, 1, 0, DateTimeOffset.UtcNow, null, null), [], default);
        var candidates = await _quests.GetPracticeCandidatesAsync(_id, null!, default);

        // Six candidates: the lifted item is still one of them, and exactly one numbers item
        // joined.
        Assert.Equal(6, candidates.Count);
        Assert.Equal("ja:grapheme:3042", candidates[^1].LearningItemStableKey);
        Assert.Single(candidates, candidate => candidate.QuestStableKey == "ja:quest:numbers");
    }

    [Fact]
    public async Task AQuestSharingAnItemWithRetainKnowledgeKeepsItsRequirement()
    {
        await AddUserQuestAsync("user:ja:mine", "ja:grapheme:5c71", "ja:lexeme:inu");
        await _quests.SetSelectionAsync(_id, "user:ja:mine", "reading-only", true, default);
        await _progress.SaveCurrentStateAsync(new(_id, new("ja:lexeme:inu"), SkillCodes.Reading, 60, 3, 0, DateTimeOffset.UtcNow, null, null), [], default);
        // Retain Knowledge's key sorts before the user quest's, so its selection is read first.
        await _quests.SetSelectionAsync(_id, "system:retain-knowledge", "all-existing", true, default);

        var candidates = await _quests.GetPracticeCandidatesAsync(_id, null, default);

        // The shared item is credited to the user quest even though Retain Knowledge's selection
        // is read first.
        Assert.Equal("user:ja:mine", candidates.Single(candidate => candidate.LearningItemStableKey == "ja:lexeme:inu").QuestStableKey);
    }

    [Fact]
    public async Task MaintenanceRebuildsAgainAfterAPassThatFailed()
    {
        var (selections, handler) = (_app.Get<ILearnerQuestRepository>(), _app.Get<ILearningResultCommittedHandler>());
        await selections.UpsertAsync(new(_id, Hiragana, "reading-only", true), default);
        await selections.UpsertAsync(new(_id, "user:ja:gone", "reading-only", true), default);
        // The pass fails on the selection whose quest no longer exists.
        await handler.OnLearningResultCommittedAsync(_id, default);
        // The pass runs in the background, so a fixed wait lets it finish before the broken
        // selection is deactivated.
        await Task.Delay(500);

        await selections.UpsertAsync(new(_id, "user:ja:gone", "reading-only", false), default);
        await handler.OnLearningResultCommittedAsync(_id, default);

        // Polls up to 50 times at 100 ms, about 5 seconds in all, until the rebuilt pass has
        // introduced items.
        for (var attempt = 0; attempt < 50 && (await _progress.GetAllProgressAsync(_id, default)).Count == 0; attempt++)
            await Task.Delay(100);
        // The five rows can only come from hiragana, the one active quest left.
        Assert.Equal(5, (await _progress.GetAllProgressAsync(_id, default)).Count);
    }

    /// <summary>
    /// Items get ranks 1, 2, … in argument order, and every user quest made here is titled "Mine"
    /// in language ja.
    /// </summary>
    private Task AddUserQuestAsync(string key, params string[] items) => _repository.UpsertAsync(
        new QuestDefinition(key, "ja", "Mine", null, 1, true, items.Select((item, index) => new QuestItem(item, index + 1)).ToArray(), []), default);
}
