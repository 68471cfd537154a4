/*
 * Reads and writes quests across two SQLite stores: built-in quests come from the quest database
 * through read-only connections, and custom quests live in the learner database as UserQuest rows
 * with their items, phrases and phrase components. Lookup and listing methods query the built-in
 * store first and then append or fall back to the custom store, so in combined lists built-in
 * quests come before custom ones. Writes touch only the learner database, and the multi-statement
 * ones run in a single transaction that replaces child rows wholesale rather than diffing them.
 * Every public path calls InitializeAsync on each database it uses before it opens a connection.
 */
using Jallenix.Interface.Data.Quests;
using Jallenix.Interface.Database;
using Jallenix.Models.Quests;
using Jallenix.Queries;
using Microsoft.Data.Sqlite;

namespace Jallenix.Data.Quests;

public sealed class SqliteQuestRepository : IQuestRepository, IUserQuestRepository
{
    /// <summary>
    /// Fixed option set attached to every custom quest, because user quests store no options of
    /// their own. Every user QuestDefinition receives this same array instance. By the field order
    /// used in ReadOptions, reading-only has sort 1 and is the only default.
    /// </summary>
    private static readonly QuestOption[] UserQuestOptions =
    [
        new("reading-only", "Reading Only", 1, true, ["reading"]),
        new("listening-only", "Listening Only", 2, false, ["listening"]),
        new("reading-listening", "Reading + Listening", 3, false, ["reading", "listening"])
    ];

    /// <summary>
    /// Built-in quest store, opened read-only by the read paths.
    /// </summary>
    private IQuestDatabaseService _questDatabase;
    /// <summary>
    /// Learner store holding custom quests, progress and confusions; always opened writable, even
    /// for reads.
    /// </summary>
    private ILearnerDatabaseService _learnerDatabase;

    public SqliteQuestRepository(IQuestDatabaseService database, ILearnerDatabaseService learnerDatabase)
    {
        _questDatabase = database;
        _learnerDatabase = learnerDatabase;
    }

    /// <summary>
    /// Built-in quests are filtered to active ones, but ReadUserAsync applies no IsActive filter,
    /// so inactive custom quests still appear. Each half keeps its own SortOrder, StableKey
    /// ordering, and the two halves are not re-sorted together.
    /// </summary>
    public async Task<IReadOnlyList<QuestDefinition>> GetAvailableAsync(CancellationToken ct)
    {
        IReadOnlyList<QuestDefinition> builtIn = await ReadAsync(null, false, ct);
        IReadOnlyList<QuestDefinition> custom = await ReadUserAsync(null, ct);
        return [.. builtIn, .. custom];
    }

    /// <summary>
    /// Built-in lookup includes inactive quests, so a built-in key shadows a custom quest with the
    /// same key. SingleOrDefault throws if either store returns more than one row for the key.
    /// </summary>
    public async Task<QuestDefinition?> GetAsync(string questStableKey, CancellationToken ct)
    {
        QuestDefinition? quest = (await ReadAsync(questStableKey, true, ct)).SingleOrDefault();
        if (quest is null)
        {
            quest = (await ReadUserAsync(questStableKey, ct)).SingleOrDefault();
        }

        return quest;
    }

    public async Task<IReadOnlyList<QuestSummary>> GetContainingItemAsync(string learningItemStableKey, CancellationToken ct)
    {
        // Both stores are initialized and opened up front because the item is searched in each,
        // using a separate connection per store.
        await _questDatabase.InitializeAsync(ct);
        await _learnerDatabase.InitializeAsync(ct);
        await using SqliteConnection connection = _questDatabase.CreateReadOnlyConnection();
        await using SqliteConnection learnerConnection = _learnerDatabase.CreateWritableConnection();
        await connection.OpenAsync(ct);
        await learnerConnection.OpenAsync(ct);
        // Built-in matches are limited to active quests and found through the numeric QuestId
        // join.
        IReadOnlyList<QuestSummary> built = await ReadContainingItemAsync(
            connection,
            "SELECT q.StableKey,q.Title,q.Description\nFROM Quest q\nWHERE q.IsActive=1 AND EXISTS (\n    SELECT 1 FROM QuestItem qi\n    WHERE qi.QuestId=q.Id AND qi.LearningItemStableKey=@itemStableKey\n)\nORDER BY q.SortOrder,q.StableKey;",
            learningItemStableKey,
            ct);
        // Custom matches have no IsActive filter and are joined by stable key, since UserQuestItem
        // references the quest by QuestStableKey.
        IReadOnlyList<QuestSummary> custom = await ReadContainingItemAsync(
            learnerConnection,
            "SELECT q.StableKey,q.Title,q.Description\nFROM UserQuest q\nWHERE EXISTS (\n    SELECT 1 FROM UserQuestItem qi\n    WHERE qi.QuestStableKey=q.StableKey AND qi.LearningItemStableKey=@itemStableKey\n)\nORDER BY q.SortOrder,q.StableKey;",
            learningItemStableKey,
            ct);
        return [.. built, .. custom];
    }

    private static async Task<IReadOnlyList<QuestSummary>> ReadContainingItemAsync(SqliteConnection connection, string sql, string itemStableKey, CancellationToken ct)
    {
        await using SqliteCommand command = connection.CreateCommand();
        command.CommandText = sql;
        command.Parameters.AddWithValue("@itemStableKey", itemStableKey);
        await using SqliteDataReader reader = await command.ExecuteReaderAsync(ct);
        List<QuestSummary> result = [];
        while (await reader.ReadAsync(ct))
        {
            result.Add(new QuestSummary(reader.GetString(0), reader.GetString(1), reader.IsDBNull(2) ? null : reader.GetString(2)));
        }

        return result;
    }

    /// <summary>
    /// Passing an empty phrase list still runs the phrase-link delete in the full overload, so this
    /// call clears any UserQuestPhrase links the quest already had.
    /// </summary>
    public Task UpsertAsync(QuestDefinition quest, CancellationToken ct)
    {
        return UpsertAsync(quest, [], ct);
    }

    /// <summary>
    /// Everything below runs in one transaction. If any statement throws or ct is cancelled, the
    /// transaction is disposed without a commit and Microsoft.Data.Sqlite rolls it back, leaving
    /// the previous quest intact.
    /// </summary>
    public async Task UpsertAsync(QuestDefinition quest, IReadOnlyCollection<Jallenix.Models.Content.PhraseLearningItem> phrases, CancellationToken ct)
    {
        await _learnerDatabase.InitializeAsync(ct);
        await using SqliteConnection connection = _learnerDatabase.CreateWritableConnection();
        await connection.OpenAsync(ct);
        await using SqliteTransaction transaction = (SqliteTransaction)await connection.BeginTransactionAsync(ct);

        await using (SqliteCommand command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            // Upsert keyed on StableKey keeps the row in place and overwrites every other column.
            // IsActive is stored as 1 or 0.
            command.CommandText = """
            INSERT INTO UserQuest(StableKey,TargetLanguageCode,Title,Description,SortOrder,IsActive)
            VALUES(@key,@language,@title,@description,@sortOrder,@isActive)
            ON CONFLICT(StableKey) DO UPDATE SET TargetLanguageCode=excluded.TargetLanguageCode,
              Title=excluded.Title,Description=excluded.Description,SortOrder=excluded.SortOrder,IsActive=excluded.IsActive;
            """;
            command.Parameters.AddWithValue("@key", quest.StableKey);
            command.Parameters.AddWithValue("@language", quest.TargetLanguageCode);
            command.Parameters.AddWithValue("@title", quest.Title);
            command.Parameters.AddWithValue("@description", quest.Description ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("@sortOrder", quest.SortOrder);
            command.Parameters.AddWithValue("@isActive", quest.IsActive ? 1 : 0);
            await command.ExecuteNonQueryAsync(ct);
        }

        // Items are replaced rather than merged: all existing rows for the quest are removed, then
        // quest.Items is reinserted. An empty Items collection leaves the quest with no items.
        await using (SqliteCommand delete = connection.CreateCommand())
        {
            delete.Transaction = transaction;
            delete.CommandText = "DELETE FROM UserQuestItem WHERE QuestStableKey=@stableKey;";
            delete.Parameters.AddWithValue("@stableKey", quest.StableKey);
            await delete.ExecuteNonQueryAsync(ct);
        }

        foreach (QuestItem item in quest.Items)
        {
            await using SqliteCommand insert = connection.CreateCommand();
            insert.Transaction = transaction;
            insert.CommandText = "INSERT INTO UserQuestItem(QuestStableKey,LearningItemStableKey,SortOrder,ObservedText,ObservedPronunciation,ContextualMeaning) VALUES(@quest,@item,@sortOrder,@observedText,@observedPronunciation,@contextualMeaning);";
            insert.Parameters.AddWithValue("@quest", quest.StableKey);
            insert.Parameters.AddWithValue("@item", item.LearningItemStableKey);
            insert.Parameters.AddWithValue("@sortOrder", item.SortOrder);
            insert.Parameters.AddWithValue("@observedText", item.ObservedText ?? (object)DBNull.Value);
            insert.Parameters.AddWithValue("@observedPronunciation", item.ObservedPronunciation ?? (object)DBNull.Value);
            insert.Parameters.AddWithValue("@contextualMeaning", item.ContextualMeaning ?? (object)DBNull.Value);
            await insert.ExecuteNonQueryAsync(ct);
        }

        // Only the quest-to-phrase links are cleared here; UserPhrase rows are upserted, not
        // deleted, so a phrase dropped from this quest stays in UserPhrase.
        await ExecuteAsync(connection, transaction, "DELETE FROM UserQuestPhrase WHERE QuestStableKey=@quest;", ct, ("@quest", quest.StableKey));
        foreach (Jallenix.Models.Content.PhraseLearningItem phrase in phrases)
        {
            // The phrase is upserted by its own StableKey, so a phrase shared with another quest
            // is overwritten with the values supplied here.
            await ExecuteAsync(connection, transaction, "INSERT INTO UserPhrase(StableKey,LanguageCode,ExplanationLanguageCode,PatternCode,\n  PromptText,AnswerText,PronunciationText,WritingSystemCode)\nVALUES(@key,@language,@explanationLanguage,@pattern,@prompt,@answer,@pronunciation,@writingSystem)\nON CONFLICT(StableKey) DO UPDATE SET LanguageCode=excluded.LanguageCode,\n  ExplanationLanguageCode=excluded.ExplanationLanguageCode,PatternCode=excluded.PatternCode,\n  PromptText=excluded.PromptText,AnswerText=excluded.AnswerText,\n  PronunciationText=excluded.PronunciationText,WritingSystemCode=excluded.WritingSystemCode;", ct,
                ("@key", phrase.StableKey), ("@language", phrase.LanguageCode), ("@explanationLanguage", phrase.ExplanationLanguageCode),
                ("@pattern", phrase.PatternCode), ("@prompt", phrase.PromptText), ("@answer", phrase.AnswerText),
                ("@pronunciation", phrase.PronunciationText), ("@writingSystem", phrase.WritingSystemCode));
            await ExecuteAsync(connection, transaction, "INSERT INTO UserQuestPhrase(QuestStableKey,PhraseStableKey) VALUES(@quest,@phrase);", ct,
                ("@quest", quest.StableKey), ("@phrase", phrase.StableKey));
            // Components are rewritten per phrase. SortOrder is 1-based from list position, so
            // keys [a, b, c] get 1, 2 and 3.
            await ExecuteAsync(connection, transaction, "DELETE FROM UserPhraseComponent WHERE PhraseStableKey=@phrase;", ct, ("@phrase", phrase.StableKey));
            for (int index = 0; index < phrase.ComponentStableKeys.Count; index++)
            {
                await ExecuteAsync(connection, transaction, "INSERT INTO UserPhraseComponent(PhraseStableKey,ComponentStableKey,SortOrder)\nVALUES(@phrase,@component,@sortOrder);", ct,
                    ("@phrase", phrase.StableKey), ("@component", phrase.ComponentStableKeys[index]), ("@sortOrder", index + 1));
            }
        }

        // Nothing becomes visible to other connections until this commit succeeds.
        await transaction.CommitAsync(ct);
    }

    /// <summary>
    /// Helper for statements that return no rows. Each tuple is bound in order with AddWithValue,
    /// and the command is enlisted in the caller's transaction so it commits or rolls back with the
    /// rest.
    /// </summary>
    private static async Task ExecuteAsync(SqliteConnection connection, SqliteTransaction transaction, string sql, CancellationToken ct, params (string Name, object Value)[] parameters)
    {
        await using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        foreach ((string name, object value) in parameters)
        {
            command.Parameters.AddWithValue(name, value);
        }

        await command.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// The quest gets the options every custom quest has; the content hash and import date are not
    /// stored.
    /// </summary>
    public Task CreateImportedQuestAsync(Jallenix.Models.Content.ImportedQuestInput input, CancellationToken ct)
    {
        // Description is null, sort order 0 and the quest is active. The final argument is true,
        // in the position ReadAsync fills from the IsFree column. The shared UserQuestOptions are
        // attached in memory only, since UpsertAsync writes no options.
        return UpsertAsync(new QuestDefinition(input.QuestStableKey, input.TargetLanguageCode, input.Title, null, 0, true, input.Items, UserQuestOptions, true), input.Phrases, ct);
    }

    /// <summary>
    /// Only the custom store is searched, so a built-in key returns null here.
    /// </summary>
    public async Task<QuestDefinition?> GetUserAsync(string questStableKey, CancellationToken ct)
    {
        return (await ReadUserAsync(questStableKey, ct)).SingleOrDefault();
    }

    public async Task RenameAsync(string questStableKey, string title, CancellationToken ct)
    {
        // Whitespace-only titles are rejected before the database is touched; accepted titles are
        // stored trimmed, so "  Trip  " becomes "Trip".
        if (string.IsNullOrWhiteSpace(title))
        {
            throw new ArgumentException("Quest title is required.", nameof(title));
        }

        await _learnerDatabase.InitializeAsync(ct);
        await using SqliteConnection connection = _learnerDatabase.CreateWritableConnection();
        await connection.OpenAsync(ct);
        await using SqliteCommand command = connection.CreateCommand();
        command.CommandText = "UPDATE UserQuest SET Title=@title WHERE StableKey=@stableKey;";
        command.Parameters.AddWithValue("@stableKey", questStableKey);
        command.Parameters.AddWithValue("@title", title.Trim());
        // The affected-row count tells a missing key apart from a success; built-in quests are not
        // in UserQuest, so renaming one also throws here.
        if (await command.ExecuteNonQueryAsync(ct) != 1)
        {
            throw new InvalidOperationException("The custom Quest was not found.");
        }
    }

    /// <summary>
    /// When removeProgressBelowMastery is null, progress and confusions are left alone and only the
    /// quest rows are deleted. Otherwise, progress below the threshold is removed for the collected
    /// items, except where protectedItemStableKeys excludes them.
    /// </summary>
    public async Task DeleteAsync(Guid learnerProfileId, string questStableKey, decimal? removeProgressBelowMastery, IReadOnlyCollection<string> protectedItemStableKeys, CancellationToken ct)
    {
        await _learnerDatabase.InitializeAsync(ct);
        await using SqliteConnection connection = _learnerDatabase.CreateWritableConnection();
        await connection.OpenAsync(ct);
        // All deletes share one transaction, so a failure partway never leaves progress removed
        // while the quest remains.
        await using SqliteTransaction transaction = connection.BeginTransaction();
        try
        {
            if (removeProgressBelowMastery is not null)
            {
                decimal threshold = removeProgressBelowMastery.Value;
                // The temp table lives on the connection, which the pool may hand out again, so an
                // earlier delete's table is dropped first.
                await ExecuteAsync(connection, transaction, "DROP TABLE IF EXISTS temp.QuestDeleteItem;CREATE TEMP TABLE QuestDeleteItem(Id INTEGER PRIMARY KEY);", ct);
                // Keys are deduplicated with ordinal comparison before the placeholders are
                // numbered, so ["a","a","b"] binds @protected0 and @protected1 only; the query
                // text is built for exactly that count.
                string[] protectedKeys = protectedItemStableKeys.Distinct(StringComparer.Ordinal).ToArray();
                await using SqliteCommand collect = connection.CreateCommand();
                collect.Transaction = transaction;
                collect.CommandText = Query.UserQuestCollectDeleteItems(protectedKeys.Length);
                collect.Parameters.AddWithValue("@stableKey", questStableKey);
                for (int index = 0; index < protectedKeys.Length; index++)
                {
                    collect.Parameters.AddWithValue($"@protected{index}", protectedKeys[index]);
                }

                // Executed only for its side effect; the two deletes that follow read the affected
                // item ids from QuestDeleteItem.
                await collect.ExecuteNonQueryAsync(ct);

                // Confusions go first because this EXISTS test reads the LearningItemProgress rows
                // that the next statement deletes. A confusion is removed when either of its two
                // items is in the set and that profile's progress for the same skill is under the
                // threshold. The comparison is strict, so with threshold 80, mastery 79.9 is
                // removed and 80 is kept.
                await ExecuteAsync(connection, transaction, "DELETE FROM LearnerConfusion\nWHERE LearnerProfileId=@profileId\n  AND EXISTS (\n    SELECT 1\n    FROM LearningItemProgress p\n    WHERE p.LearnerProfileId=LearnerConfusion.LearnerProfileId\n      AND p.SkillCode=LearnerConfusion.SkillCode\n      AND p.MasteryPercent<@masteryThreshold\n      AND p.LearningItemId IN (SELECT Id FROM QuestDeleteItem)\n      AND p.LearningItemId IN (\n        LearnerConfusion.ExpectedLearningItemId,\n        LearnerConfusion.ConfusedWithLearningItemId));",
                    ct, ("@profileId", learnerProfileId.ToString("D")), ("@masteryThreshold", threshold));
                // The profile id is bound as a hyphenated "D" string to match how the rows are
                // compared.
                await ExecuteAsync(connection, transaction, "DELETE FROM LearningItemProgress\nWHERE LearnerProfileId=@profileId AND MasteryPercent<@masteryThreshold\n  AND LearningItemId IN (SELECT Id FROM QuestDeleteItem);",
                    ct, ("@profileId", learnerProfileId.ToString("D")), ("@masteryThreshold", threshold));
            }

            // This delete is filtered only by quest key, so LearnerQuest rows for that quest are
            // removed for every profile, not just learnerProfileId.
            await ExecuteAsync(connection, transaction, "DELETE FROM LearnerQuest WHERE QuestStableKey=@stableKey;", ct, ("@stableKey", questStableKey));
            await ExecuteAsync(connection, transaction, "DELETE FROM UserQuest WHERE StableKey=@stableKey;", ct, ("@stableKey", questStableKey));
            await transaction.CommitAsync(ct);
        }
        catch
        {
            // CancellationToken.None is used so a cancelled ct cannot stop the rollback; the
            // original exception is then rethrown.
            await transaction.RollbackAsync(CancellationToken.None);
            throw;
        }
    }

    /// <summary>
    /// A null stableKey returns every custom quest; a key returns zero or one element. The learner
    /// database is initialized here, so callers need not do it first.
    /// </summary>
    private async Task<IReadOnlyList<QuestDefinition>> ReadUserAsync(string? stableKey, CancellationToken ct)
    {
        await _learnerDatabase.InitializeAsync(ct);
        await using SqliteConnection connection = _learnerDatabase.CreateWritableConnection();
        await connection.OpenAsync(ct);

        // Headers are read into memory first, and the header reader is disposed before the
        // per-quest item queries run on the same connection.
        List<(string Key, string Language, string Title, string? Description, int Sort, bool Active)> headers = [];
        await using (SqliteCommand command = connection.CreateCommand())
        {
            command.CommandText = """
            SELECT StableKey,TargetLanguageCode,Title,Description,SortOrder,IsActive
            FROM UserQuest WHERE (@stableKey IS NULL OR StableKey=@stableKey)
            ORDER BY SortOrder,StableKey;
            """;
            command.Parameters.AddWithValue("@stableKey", stableKey ?? (object)DBNull.Value);
            await using SqliteDataReader reader = await command.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct))
            {
                headers.Add((
                    reader.GetString(0),
                    reader.GetString(1),
                    reader.GetString(2),
                    reader.IsDBNull(3) ? null : reader.GetString(3),
                    reader.GetInt32(4),
                    reader.GetBoolean(5)));
            }
        }

        List<QuestDefinition> quests = [];
        // One extra query per quest, so loading N quests issues N+1 commands.
        foreach ((string key, string language, string title, string? description, int sort, bool active) in headers)
        {
            await using SqliteCommand command = connection.CreateCommand();
            command.CommandText = """
            SELECT LearningItemStableKey,SortOrder,ObservedText,ObservedPronunciation,ContextualMeaning FROM UserQuestItem
            WHERE QuestStableKey=@stableKey ORDER BY SortOrder;
            """;
            command.Parameters.AddWithValue("@stableKey", key);
            await using SqliteDataReader reader = await command.ExecuteReaderAsync(ct);
            List<QuestItem> items = [];
            while (await reader.ReadAsync(ct))
            {
                // Custom items keep their observed text, pronunciation and contextual meaning, and
                // NULL columns become null.
                items.Add(new QuestItem(reader.GetString(0), reader.GetInt32(1), reader.IsDBNull(2) ? null : reader.GetString(2), reader.IsDBNull(3) ? null : reader.GetString(3), reader.IsDBNull(4) ? null : reader.GetString(4)));
            }

            // The final true sits in the position ReadAsync fills from IsFree, so every custom
            // quest is built with that flag set.
            quests.Add(new QuestDefinition(key, language, title, description, sort, active, items, UserQuestOptions, true));
        }

        return quests;
    }

    /// <summary>
    /// includeInactive only widens the IsActive filter; with stableKey null and includeInactive
    /// false, this returns all active built-in quests in SortOrder, StableKey order.
    /// </summary>
    private async Task<IReadOnlyList<QuestDefinition>> ReadAsync(
        string? stableKey,
        bool includeInactive,
        CancellationToken ct)
    {
        await _questDatabase.InitializeAsync(ct);
        await using SqliteConnection connection = _questDatabase.CreateReadOnlyConnection();
        await connection.OpenAsync(ct);

        List<(string Key, string Language, string Title, string? Description, int Sort, bool Active, bool Free)> headers = [];
        await using (SqliteCommand command = connection.CreateCommand())
        {
            command.CommandText = """
            SELECT StableKey,TargetLanguageCode,Title,Description,SortOrder,IsActive,IsFree
            FROM Quest WHERE (@stableKey IS NULL OR StableKey=@stableKey) AND (@includeInactive=1 OR IsActive=1)
            ORDER BY SortOrder,StableKey;
            """;
            command.Parameters.AddWithValue("@stableKey", stableKey ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("@includeInactive", includeInactive ? 1 : 0);
            await using SqliteDataReader reader = await command.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct))
            {
                headers.Add((
                    reader.GetString(0),
                    reader.GetString(1),
                    reader.GetString(2),
                    reader.IsDBNull(3) ? null : reader.GetString(3),
                    reader.GetInt32(4),
                    reader.GetBoolean(5),
                    reader.GetBoolean(6)));
            }
        }

        List<QuestDefinition> result = new(headers.Count);
        foreach ((string key, string language, string title, string? description, int sort, bool active, bool free) in headers)
        {
            // Items and options are fetched per quest on the same open connection, so each quest
            // costs two more queries plus one per option.
            IReadOnlyList<QuestItem> items = await ReadItems(connection, key, ct);
            IReadOnlyList<QuestOption> options = await ReadOptions(connection, key, ct);
            result.Add(new QuestDefinition(key, language, title, description, sort, active, items, options, free));
        }

        return result;
    }

    /// <summary>
    /// Built-in items carry only key and sort order; the observed and contextual fields that custom
    /// items store are not read for them.
    /// </summary>
    private static async Task<IReadOnlyList<QuestItem>> ReadItems(SqliteConnection c, string key, CancellationToken ct)
    {
        await using SqliteCommand cmd = c.CreateCommand();
        cmd.CommandText = """
        SELECT qi.LearningItemStableKey,qi.SortOrder FROM QuestItem qi
        JOIN Quest q ON q.Id=qi.QuestId WHERE q.StableKey=@stableKey ORDER BY qi.SortOrder;
        """;
        cmd.Parameters.AddWithValue("@stableKey", key);
        await using SqliteDataReader r = await cmd.ExecuteReaderAsync(ct);
        List<QuestItem> list = [];
        while (await r.ReadAsync(ct))
        {
            list.Add(new QuestItem(r.GetString(0), r.GetInt32(1)));
        }

        return list;
    }

    /// <summary>
    /// Option ids are buffered first and used only to look up each option's skills; they do not
    /// reach the returned QuestOption.
    /// </summary>
    private static async Task<IReadOnlyList<QuestOption>> ReadOptions(SqliteConnection c, string key, CancellationToken ct)
    {
        await using SqliteCommand cmd = c.CreateCommand();
        cmd.CommandText = """
        SELECT qo.Id,qo.OptionCode,qo.DisplayName,qo.SortOrder,qo.IsDefault
        FROM QuestOption qo JOIN Quest q ON q.Id=qo.QuestId
        WHERE q.StableKey=@stableKey ORDER BY qo.SortOrder;
        """;
        cmd.Parameters.AddWithValue("@stableKey", key);
        await using SqliteDataReader r = await cmd.ExecuteReaderAsync(ct);
        List<(long Id, string Code, string Name, int Sort, bool Default)> raw = [];
        while (await r.ReadAsync(ct))
        {
            raw.Add((r.GetInt64(0), r.GetString(1), r.GetString(2), r.GetInt32(3), r.GetBoolean(4)));
        }

        List<QuestOption> list = [];
        foreach ((var optionId, var optionCode, var name, var sort, var isDefault) in raw)
        {
            await using SqliteCommand s = c.CreateCommand();
            // Skills keep their SortOrder, so an option's skill list order comes from the
            // database, not from insertion.
            s.CommandText = "SELECT SkillCode FROM QuestOptionSkill WHERE QuestOptionId=@optionId ORDER BY SortOrder;";
            s.Parameters.AddWithValue("@optionId", optionId);
            await using SqliteDataReader sr = await s.ExecuteReaderAsync(ct);
            List<string> skills = [];
            while (await sr.ReadAsync(ct))
            {
                skills.Add(sr.GetString(0));
            }

            // An option with no QuestOptionSkill rows gets an empty skill list rather than being
            // skipped.
            list.Add(new QuestOption(optionCode, name, sort, isDefault, skills));
        }

        return list;
    }
}
