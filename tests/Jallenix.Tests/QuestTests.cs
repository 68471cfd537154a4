using Jallenix.Common.Configuration;
using Jallenix.Data.Games;
using Jallenix.Data.Learning;
using Jallenix.Data.Quests;
using Jallenix.Database;
using Jallenix.DeviceStandIn;
using Jallenix.Interface.Learning;
using Jallenix.Learning;
using Jallenix.Models.Learning;
using Jallenix.Models.Quests;
using Jallenix.Platforms.Maui.Content;
using Jallenix.Platforms.Maui.Storage;
using Jallenix.Quests;
using Jallenix.ViewModels.Home;
using Jallenix.ViewModels.Quests;
using Jallenix.ViewModels.Study;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging.Abstractions;

namespace Jallenix.Tests;

public sealed class QuestTests : IDisposable
{
    private const string Hiragana = "ja:quest:hiragana";
    private readonly string _dir = Directory.CreateTempSubdirectory("jallenix-quests-").FullName;
    private readonly App _app;
    private readonly Guid _id;

    public QuestTests()
    {
        _app = Compose(_dir);
        _id = _app.Learner.GetCurrentAsync(default).GetAwaiter().GetResult().Id;
    }

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        Directory.Delete(_dir, recursive: true);
    }

    [Fact]
    public async Task QuestsListShowsBuiltInAndUserQuestsWithTheirOptionsAndWhetherActive()
    {
        await AddUserQuestAsync("user:ja:mine", "ja:lexeme:inu");
        await _app.Quests.SetSelectionAsync(_id, Hiragana, "listening-only", true, default);
        var quests = NewQuestsViewModel();

        await quests.LoadAsync();

        Assert.Null(quests.ErrorMessage);
        Assert.Equal(["Hiragana", "Katakana", "Numbers", "Everyday Words", "Travel Phrases", "Mine", "Retain Knowledge"], quests.Cards.Select(card => card.Title));
        var hiragana = quests.Cards[0];
        Assert.Equal("The 46 basic hiragana, the first Japanese script to learn.", hiragana.Description);
        Assert.Equal((true, "listening-only"), (hiragana.IsActive, hiragana.SelectedOptionCode));
        Assert.Equal([("reading", false), ("listening", true)], hiragana.Skills.Select(skill => (skill.SkillCode, skill.IsSelected)));
        Assert.All(quests.Cards.Skip(1), card => Assert.False(card.IsActive));
        Assert.Equal(["Reading", "Listening"], quests.Cards[5].Skills.Select(skill => skill.DisplayName));
        Assert.False(quests.Cards[6].ShowSkills);
    }

    [Fact]
    public async Task ActivatingAQuestIntroducesItsFirstItemsAndSkillChangesAreSavedOrRefused()
    {
        var quests = NewQuestsViewModel();
        var home = new HomeViewModel(_app.Learner, _app.Quests, NullLogger<HomeViewModel>.Instance);
        await quests.LoadAsync();
        var card = quests.Cards.Single(card => card.StableKey == Hiragana);
        var (reading, listening) = (card.Skills[0], card.Skills[1]);

        await card.SetActiveAsync(true);
        await home.RefreshAsync();

        Assert.Equal(new LearnerQuestSelection(_id, Hiragana, "reading-only", true), Assert.Single(await _app.Quests.GetSelectionsAsync(_id, default)));
        Assert.Equal(["3042", "3044", "3046", "3048", "304a"], (await _app.Progress.GetAllProgressAsync(_id, default)).Select(row => row.LearningItem.StableKey[12..]).Order());
        Assert.True(home.IsLearningAvailable);
        Assert.Equal("Introduced: 5 of 46", reading.ProgressText);
        Assert.Contains(card.SkillProgress, skill => skill.MasteryToolTip == "Mastered: 0 of 46");

        await listening.ToggleCommand.ExecuteAsync(null);
        Assert.Equal("reading-listening", (await _app.Quests.GetSelectionsAsync(_id, default))[0].SelectedOptionCode);
        Assert.Equal("Introduced: 5 of 46", listening.ProgressText);
        await reading.ToggleCommand.ExecuteAsync(null);
        Assert.Equal(("listening-only", false, true), (card.SelectedOptionCode, reading.IsSelected, listening.IsSelected));

        // No option is left when the last skill is unchecked: refused, the box and the stored choice stay.
        await listening.ToggleCommand.ExecuteAsync(null);
        Assert.NotNull(card.ErrorMessage);
        Assert.True(listening.IsSelected);
        Assert.Equal("listening-only", (await _app.Quests.GetSelectionsAsync(_id, default))[0].SelectedOptionCode);

        await card.SetActiveAsync(false);
        await home.RefreshAsync();
        Assert.False((await _app.Quests.GetSelectionsAsync(_id, default))[0].IsActive);
        Assert.False(home.IsLearningAvailable);
    }

    [Fact]
    public async Task QuestSettingsRenameAndDeleteUserQuestsKeepingItemsOtherQuestsHold()
    {
        var settings = new QuestSettingsViewModel(_app.Learner, _app.Settings);
        await settings.LoadAsync(Hiragana);
        settings.Title = "Mine";
        await settings.RenameCommand.ExecuteAsync(null);
        Assert.Equal("Hiragana", (await _app.Repository.GetAsync(Hiragana, default))!.Title);

        await AddUserQuestAsync("user:ja:mine", "ja:lexeme:inu");
        await settings.LoadAsync("user:ja:mine");
        settings.Title = " ";
        await settings.RenameCommand.ExecuteAsync(null);
        Assert.Equal("Mine", (await _app.Repository.GetUserAsync("user:ja:mine", default))!.Title);
        settings.Title = " Kept ";
        await settings.RenameCommand.ExecuteAsync(null);
        Assert.Equal(("Kept", "Kept"), (settings.Title, (await _app.Repository.GetUserAsync("user:ja:mine", default))!.Title));

        // The second delete with removal meets the first one's temp table on the pooled connection.
        foreach (var removeLowMastery in new[] { true, true, false })
        {
            await AddUserQuestAsync("user:ja:mine", "ja:grapheme:3042", "ja:grapheme:5c71");
            await _app.Quests.SetSelectionAsync(_id, "user:ja:mine", "reading-only", true, default);
            await settings.LoadAsync("user:ja:mine");
            settings.RemoveLowMasteryItems = removeLowMastery;

            Assert.True(await settings.DeleteAsync(), settings.Message);

            Assert.Null(await _app.Repository.GetUserAsync("user:ja:mine", default));
            Assert.Empty(await _app.Quests.GetSelectionsAsync(_id, default));
            // あ belongs to the hiragana quest too, so its progress stays.
            Assert.Equal(removeLowMastery ? ["ja:grapheme:3042"] : ["ja:grapheme:3042", "ja:grapheme:5c71"],
                (await _app.Progress.GetAllProgressAsync(_id, default)).Select(row => row.LearningItem.StableKey).Order());
        }
    }

    [Fact]
    public async Task StudyCardsShowTheActiveQuestsItemsWithImageAndMasteryPerSkill()
    {
        await AddUserQuestAsync("user:ja:mine", "ja:grapheme:5c71", "ja:lexeme:inu");
        await _app.Quests.SetSelectionAsync(_id, "user:ja:mine", "reading-only", true, default);
        await _app.Progress.SaveCurrentStateAsync(new(_id, new("ja:lexeme:inu"), SkillCodes.Reading, 60, 3, 0, DateTimeOffset.UtcNow, null, null), [], default);

        await _app.Study.LoadAsync();

        Assert.Null(_app.Study.ErrorMessage);
        Assert.Equal(["ja:grapheme:5c71", "ja:lexeme:inu"], _app.Study.Cards.Select(card => card.StableKey));
        var (mountain, dog) = (_app.Study.Cards[0], _app.Study.Cards[1]);
        Assert.Equal("山", mountain.TargetText);
        Assert.EndsWith("ja_grapheme_5c71.png", mountain.ImagePath);
        Assert.Equal(("犬", "dog", "いぬ", 60m), (dog.TargetText, dog.ExplanationText, dog.PronunciationText, dog.MasteryPercent));
        Assert.Equal(("Reading 60%", "Listening -%", false), (dog.ReadingMasteryText, dog.ListeningMasteryText, dog.HasImage));
    }

    [Fact]
    public async Task OptionsDropSpeakingAndStoredCodesAreNormalised()
    {
        var hiragana = (await _app.Quests.GetAvailableQuestsAsync(default))[0];
        Assert.Equal([("reading-only", "Reading Only", true), ("listening-only", "Listening Only", false), ("reading-listening", "Reading + Listening", false)],
            hiragana.Options.Select(option => (option.Code, option.DisplayName, option.IsDefault)));

        await _app.Quests.SetSelectionAsync(_id, Hiragana, "reading-listening-speaking", true, default);
        await new SqliteLearnerQuestRepository(_app.LearnerDatabase).UpsertAsync(new(_id, "ja:quest:katakana", "speaking-only", false), default);

        Assert.Equal([(Hiragana, "reading-listening"), ("ja:quest:katakana", "reading-only")],
            (await _app.Quests.GetSelectionsAsync(_id, default)).Select(selection => (selection.QuestStableKey, selection.SelectedOptionCode)));
        await Assert.ThrowsAsync<ArgumentException>(() => _app.Quests.SetSelectionAsync(_id, Hiragana, "writing-only", true, default));
    }

    [Fact]
    public async Task IntroductionsStayWithinTheWindowAcrossQuestsAndFollowMastery()
    {
        await _app.Quests.SetSelectionAsync(_id, Hiragana, "reading-only", true, default);
        await _app.Quests.SetSelectionAsync(_id, "ja:quest:numbers", "reading-only", true, default);
        Assert.Equal(5, (await _app.Progress.GetAllProgressAsync(_id, default)).Count);

        // Lifting one item to the introduction mastery frees one place in the window.
        await _app.Progress.SaveCurrentStateAsync(new(_id, new("ja:grapheme:3042"), SkillCodes.Reading, 20, 1, 0, DateTimeOffset.UtcNow, null, null), [], default);
        var candidates = await _app.Quests.GetPracticeCandidatesAsync(_id, null!, default);

        Assert.Equal(6, candidates.Count);
        Assert.Equal("ja:grapheme:3042", candidates[^1].LearningItemStableKey);
        Assert.Single(candidates, candidate => candidate.QuestStableKey == "ja:quest:numbers");
    }

    [Fact]
    public async Task PackagedQuestsAreInstalledAgainOnlyWhenTheirVersionDiffers()
    {
        await _app.Quests.GetAvailableQuestsAsync(default);
        foreach (var (change, title) in new[] { ("UPDATE Quest SET Title='Old';", "Old"), ("UPDATE DatabaseMetadata SET Value='0';", "Hiragana") })
        {
            await using (var connection = new SqliteConnection($"Data Source={Path.Combine(_dir, "appdata", "JallenixQuest.Quests.db")};Pooling=False"))
            {
                connection.Open();
                using var command = connection.CreateCommand();
                command.CommandText = change;
                command.ExecuteNonQuery();
            }

            Assert.Equal(title, (await Compose(_dir).Repository.GetAsync(Hiragana, default))!.Title);
        }
    }

    private QuestsViewModel NewQuestsViewModel() => new(_app.Learner, _app.Quests, NullLogger<QuestsViewModel>.Instance);

    private Task AddUserQuestAsync(string key, params string[] items) => _app.Repository.UpsertAsync(
        new QuestDefinition(key, "ja", "Mine", null, 1, true, items.Select((item, index) => new QuestItem(item, index + 1)).ToArray(), []), default);

    private sealed record App(LearnerDatabaseService LearnerDatabase, CurrentLearnerService Learner, SqliteLearnerProgressRepository Progress,
        SqliteQuestRepository Repository, QuestService Quests, QuestSettingsService Settings, StudyViewModel Study);

    /// <summary>
    /// The quest services as the app joins them, on the device stand-in with the app package.
    /// </summary>
    private static App Compose(string dir)
    {
        var storage = new MauiApplicationStorage(new StandInFileSystem(dir, Path.Combine(AppContext.BaseDirectory, "Resources", "Raw")));
        var learnerConfig = new LearnerConfig { TargetLanguageCode = "ja", ExplanationLanguageCode = "en" };
        var learnerDatabase = new LearnerDatabaseService(new LearnerDatabaseProvisioner(), learnerConfig, storage);
        var progress = new SqliteLearnerProgressRepository(learnerDatabase);
        var repository = new SqliteQuestRepository(new QuestDatabaseService(new QuestDatabaseConfig(), storage), learnerDatabase);
        var quests = new QuestService(repository, new SqliteLearnerQuestRepository(learnerDatabase), progress,
            new QuestPracticePacing(5, 20), new LearningItemActivationNotifications(), new QuestSelectionNotifications());
        var learner = new CurrentLearnerService(new SqliteLearnerProfileRepository(learnerDatabase, learnerConfig));
        var content = new ContentDatabaseService(new ContentDatabaseConfig
        {
            CorePackagedAssetName = "JallenixQuest.Core.db",
            LanguageContentPackagedAssetName = "JallenixQuest.Content.ja.db",
            InstalledCoreFileName = "JallenixQuest.Core.db",
            InstalledLanguageContentFileName = "JallenixQuest.Content.ja.db"
        }, storage);
        var study = new StudyViewModel(learner, quests, new SqliteDistractorContentRepository(content, new AppConfig(), learnerDatabase),
            progress, NullLogger<StudyViewModel>.Instance, new PackagedContentImageCatalog(storage));
        return new App(learnerDatabase, learner, progress, repository, quests, new QuestSettingsService(repository, repository), study);
    }
}
