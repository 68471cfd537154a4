/*
 * Exercises the learner database and learning service through a TestApp. It covers how recorded
 * answers change mastery and confusion rows, the order of the handlers called after a commit,
 * clearing confusions, exporting and restoring backups, schema migrations and saving quest
 * selections. A Handler registered for both handler interfaces appends to a shared list, so tests
 * can assert the order of calls.
 */
using Jallenix.Common.Configuration;
using Jallenix.Database;
using Jallenix.Interface.Data.Learning;
using Jallenix.Interface.Data.Quests;
using Jallenix.Interface.Learning;
using Jallenix.Interface.Platform.Storage;
using Jallenix.Models.Learning;
using Jallenix.ViewModels.Profile;
using Microsoft.Data.Sqlite;

namespace Jallenix.Tests;

public sealed class LearnerTests : IDisposable
{
    /// <summary>
    /// Plain item references; progress and confusion rows are saved for them without any content
    /// behind the keys.
    /// </summary>
    private static readonly LearningItemReference A = new("ja:a"), B = new("ja:b"), C = new("ja:c");

    /// <summary>
    /// Filled by Handler in call order.
    /// </summary>
    private readonly List<string> _calls = [];
    private readonly TestApp _app;
    private readonly LearnerDatabaseService _database;
    private readonly ILearnerProgressRepository _progress;
    private readonly ICurrentLearnerService _learner;
    private readonly ILearningService _learning;

    public LearnerTests()
    {
        // Both Handler instances share one list, so evidence and result calls interleave in it in
        // the order the service makes them.
        _app = new TestApp(configure: services => services
            .AddSingleton<ILearningEvidenceCommittedHandler>(new Handler(_calls))
            .AddSingleton<ILearningResultCommittedHandler>(new Handler(_calls)));
        _database = _app.Get<LearnerDatabaseService>();
        _progress = _app.Get<ILearnerProgressRepository>();
        _learner = _app.Get<ICurrentLearnerService>();
        _learning = _app.Get<ILearningService>();
    }

    public void Dispose() => _app.Dispose();

    [Fact]
    public async Task RecordResultSavesProgressAndConfusionsThenCallsEvidenceAndResultHandlers()
    {
        var id = (await _learner.GetCurrentAsync(default)).Id;

        // A correct reading answer worth 30 with B and C shown; no confusion is known yet, so none
        // is recorded.
        await _learning.RecordResultAsync(new(id, A, SkillCodes.Reading, true, null, [B, C], 30), default);
        // A miss that picks B; mastery goes from 30 to 25 and B becomes a confusion.
        await _learning.RecordResultAsync(new(id, A, SkillCodes.Reading, false, B, [A, B, C], 10), default);

        var progress = await _progress.GetProgressAsync(id, A, SkillCodes.Reading, default);
        Assert.Equal((25m, 1L, 1L), (progress!.MasteryPercent, progress.CorrectCount, progress.IncorrectCount));
        // Progress is kept per skill, so listening has no row.
        Assert.Null(await _progress.GetProgressAsync(id, A, SkillCodes.Listening, default));
        var confusion = Assert.Single(await _progress.GetConfusionsAsync(id, A, SkillCodes.Reading, default));
        // B was picked once and never told apart, giving 100 percent; C was shown both times but
        // has no row, because it was never confused.
        Assert.Equal((B, 100, 1L, 0L), (confusion.ConfusedWithItem, confusion.ConfusionPercent, confusion.ConfusionCount, confusion.SuccessfulDiscriminationCount));
        // Each RecordResultAsync calls the evidence handler and then the result handler.
        Assert.Equal(["evidence", "result", "evidence", "result"], _calls);
    }

    [Fact]
    public async Task MasteryIsCappedAt100AndAWrongAnswerNeverTakesItBelowZeroOrRaisesIt()
    {
        var id = (await _learner.GetCurrentAsync(default)).Id;

        // A miss with no progress leaves mastery at 0, not below.
        await _learning.RecordResultAsync(new(id, A, SkillCodes.Speaking, false, null, [], 10), default);
        Assert.Equal(0m, (await _progress.GetProgressAsync(id, A, SkillCodes.Speaking, default))!.MasteryPercent);
        // Four answers worth 30 would reach 120; mastery stops at 100.
        for (var i = 0; i < 4; i++)
            await _learning.RecordResultAsync(new(id, A, SkillCodes.Speaking, true, null, [], 30), default);
        Assert.Equal(100m, (await _progress.GetProgressAsync(id, A, SkillCodes.Speaking, default))!.MasteryPercent);
    }

    [Fact]
    public async Task AWrongPickIsAConfusionAndOtherPresentedItemsCountAsDiscriminationsOfKnownConfusions()
    {
        var id = (await _learner.GetCurrentAsync(default)).Id;
        var d = new LearningItemReference("ja:d");

        // Picking C makes C a confusion.
        await _learning.RecordResultAsync(new(id, A, SkillCodes.Listening, false, C, [A, C], 0), default);
        // Picking B adds B, and C shown again counts as a discrimination, so C falls to 1 in 2 =
        // 50 percent; d was never confused and gets no row.
        await _learning.RecordResultAsync(new(id, A, SkillCodes.Listening, false, B, [B, C, d], 0), default);

        var confusions = await _progress.GetConfusionsAsync(id, A, SkillCodes.Listening, default);
        // The expected order puts the higher percentage first.
        Assert.Equal(
            [(B, 100, 1L, 0L), (C, 50, 1L, 1L)],
            confusions.Select(c => (c.ConfusedWithItem, c.ConfusionPercent, c.ConfusionCount, c.SuccessfulDiscriminationCount)));
        // Confusions belong to the target only; B has none of its own.
        Assert.Empty(await _progress.GetConfusionsAsync(id, B, SkillCodes.Listening, default));
    }

    [Fact]
    public async Task ClearLearnedDistractorsRemovesTheLearnersConfusions()
    {
        var id = (await _learner.GetCurrentAsync(default)).Id;
        await _learning.RecordResultAsync(new(id, A, SkillCodes.Reading, false, B, [B], 0), default);
        var profile = _app.Get<UserProfileViewModel>();

        Assert.True(await profile.ClearLearnedDistractorsAsync());

        Assert.Equal("Learned distractors cleared for this profile.", profile.StatusMessage);
        Assert.Empty(await _progress.GetConfusionsAsync(id, A, SkillCodes.Reading, default));
    }

    [Fact]
    public async Task TheProfileExportsABackupAndRestoresItOrShowsWhyItCannot()
    {
        var id = (await _learner.GetCurrentAsync(default)).Id;
        var profile = _app.Get<UserProfileViewModel>();
        // A path in an inbox folder under the device directory; restore reads the backup from
        // there.
        var picked = Path.Combine(Directory.CreateDirectory(Path.Combine(_app.DeviceDirectory, "inbox")).FullName, "backup.db");
        await _learning.RecordResultAsync(new(id, A, SkillCodes.Reading, true, null, [], 20), default);

        await profile.ExportBackupCommand.ExecuteAsync(null);
        Assert.Equal("Learner backup exported.", profile.StatusMessage);
        // After the export mastery rises to 40, so getting back to 20 shows the restore used the
        // backup.
        await _learning.RecordResultAsync(new(id, A, SkillCodes.Reading, true, null, [], 20), default);
        // Export writes a single .db file to the outbox folder; moving it to the picked path makes
        // it the file restore opens.
        File.Move(Assert.Single(Directory.GetFiles(Path.Combine(_app.DeviceDirectory, "outbox"), "*.db")), picked);

        Assert.True(await profile.RestoreBackupAsync());
        Assert.Equal("Learner backup restored.", profile.StatusMessage);
        Assert.Equal(20m, (await _progress.GetProgressAsync(id, A, SkillCodes.Reading, default))!.MasteryPercent);

        // Overwriting the picked file with text makes restore fail with an error message.
        await File.WriteAllTextAsync(picked, "not a database at all, just some text that is long enough to fill a header");
        Assert.False(await profile.RestoreBackupAsync());
        Assert.Equal(("The chosen file is not a valid learner backup.", true), (profile.StatusMessage, profile.HasError));

        // With no file at the picked path, restore reports false, clears the status and sets no
        // error.
        File.Delete(picked);
        Assert.False(await profile.RestoreBackupAsync());
        Assert.Equal((null, false), (profile.StatusMessage, profile.HasError));
    }

    [Fact]
    public async Task RestoreRefusesFilesThatAreNotLearnerBackupsAndKeepsTheLiveDatabase()
    {
        var id = (await _learner.GetCurrentAsync(default)).Id;
        var text = Path.Combine(_app.DeviceDirectory, "notes.txt");
        await File.WriteAllTextAsync(text, "not a database at all, just some text that is long enough to fill a header");
        var other = Path.Combine(_app.DeviceDirectory, "other.db");
        // Pooling=False closes the SQLite file when the connection is disposed, so restore can
        // open it.
        await using (var connection = new SqliteConnection($"Data Source={other};Pooling=False"))
        {
            await connection.OpenAsync();
            await using var command = connection.CreateCommand();
            command.CommandText = "CREATE TABLE Something(Id INTEGER);";
            await command.ExecuteNonQueryAsync();
        }

        // A text file and a valid SQLite database without the learner tables are both refused with
        // the same message.
        foreach (var file in new[] { text, other })
            Assert.Equal("The chosen file is not a valid learner backup.",
                (await Assert.ThrowsAsync<InvalidDataException>(() => _database.RestoreAsync(file, default))).Message);
        // The live learner survives the failed restores.
        Assert.Equal(id, (await _learner.GetCurrentAsync(default)).Id);
    }

    [Fact]
    public async Task MigrationsApplyOnceAndANewerDatabaseIsRefused()
    {
        // Two concurrent initialisations, then a third on a new service over the same file, must
        // still apply each migration once.
        await Task.WhenAll(_database.InitializeAsync(default), _database.InitializeAsync(default));
        await NewDatabase().InitializeAsync(default);

        await using var connection = _database.CreateWritableConnection();
        await connection.OpenAsync();
        await using var command = connection.CreateCommand();
        // The batch reads the applied versions and then inserts a version 8 row, newer than any
        // the code knows.
        command.CommandText = "SELECT group_concat(Version) FROM SchemaMigration; INSERT INTO SchemaMigration VALUES(8, 'Later', 0);";
        Assert.Equal("1,2,3,4,5,6,7", await command.ExecuteScalarAsync());
        // A database carrying a newer version than this code knows is refused.
        await Assert.ThrowsAsync<InvalidDataException>(() => NewDatabase().InitializeAsync(default));
    }

    [Fact]
    public async Task QuestSelectionIsSavedWithOnlyItsMissingIntroductions()
    {
        var id = (await _learner.GetCurrentAsync(default)).Id;
        await _learning.RecordResultAsync(new(id, A, SkillCodes.Reading, true, null, [], 20), default);
        var quests = _app.Get<ILearnerQuestRepository>();
        // A progress row of zeros, used as the introduction of an item.
        LearningItemProgress Zero(LearningItemReference item) => new(id, item, SkillCodes.Reading, 0, 0, 0, null, null, null);

        // Introductions are written only for items with no progress yet, so A keeps its 20 and B
        // gets a zero row.
        await quests.UpsertWithIntroductionsAsync(new(id, "quest:one", "reading-only", true), [Zero(A), Zero(B)], default);
        await quests.UpsertAsync(new(id, "quest:two", "reading-only", false), default);

        // Passing true returns only the selection saved with true; passing false returns both.
        Assert.Equal(["quest:one"], (await quests.GetAsync(id, true, default)).Select(s => s.QuestStableKey));
        Assert.Equal(2, (await quests.GetAsync(id, false, default)).Count);
        Assert.Equal([20m, 0m], (await _progress.GetProgressAsync(id, [A, B], SkillCodes.Reading, default)).Select(p => p.MasteryPercent));
    }

    /// <summary>
    /// A second service over the same config and storage, so it opens the same database file as the
    /// app.
    /// </summary>
    private LearnerDatabaseService NewDatabase() =>
        new(new LearnerDatabaseProvisioner(), _app.Get<LearnerConfig>(), _app.Get<IApplicationStorage>());

    /// <summary>
    /// Implements both handler interfaces and records which one was called.
    /// </summary>
    private sealed class Handler(List<string> calls) : ILearningEvidenceCommittedHandler, ILearningResultCommittedHandler
    {
        public Task OnLearningEvidenceCommittedAsync(LearningEvidence evidence, CancellationToken cancellationToken)
        {
            calls.Add("evidence");
            return Task.CompletedTask;
        }

        public Task OnLearningResultCommittedAsync(Guid learnerProfileId, CancellationToken cancellationToken)
        {
            calls.Add("result");
            return Task.CompletedTask;
        }
    }
}
