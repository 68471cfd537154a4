/*
 * Stores a learner's per-item, per-skill progress and confusion records in SQLite, keyed by
 * learner profile, item stable key and skill code. Each public method awaits the database
 * service's InitializeAsync, opens its own writable connection and disposes it when done. Callers
 * deal only in stable keys: reads join LearningItem to turn numeric ids into keys, and writes
 * first get or create the LearningItem id for each key, inside the same transaction as the upserts
 * that use it. Timestamps are stored as Unix milliseconds and profile ids as hyphenated "D"
 * strings, and every read and write here uses those same formats.
 */
using Jallenix.Interface.Data.Learning;
using Jallenix.Interface.Database;
using Jallenix.Models.Learning;
using Microsoft.Data.Sqlite;
namespace Jallenix.Data.Learning;
/// <summary>
/// Holds no state besides the database service, so each call is independent and nothing is cached
/// between calls.
/// </summary>
public sealed class SqliteLearnerProgressRepository(ILearnerDatabaseService database)
    : ILearnerProgressRepository
{
    private readonly ILearnerDatabaseService _database = database;

    /// <summary>
    /// Returns every progress row for the profile across all items and skills, sorted by stable key
    /// and then skill code; a profile with no rows yields an empty list.
    /// </summary>
    public async Task<IReadOnlyList<LearningItemProgress>> GetAllProgressAsync(
        Guid profileId, CancellationToken ct)
    {
        await _database.InitializeAsync(ct);
        await using var connection = _database.CreateWritableConnection();
        await connection.OpenAsync(ct);
        await using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT i.StableKey, p.SkillCode, p.MasteryPercent, p.CorrectCount, p.IncorrectCount,
                   p.LastPracticedUtc, p.LastCorrectUtc, p.LastIncorrectUtc
            FROM LearningItemProgress p
            JOIN LearningItem i ON i.Id = p.LearningItemId
            WHERE p.LearnerProfileId = @profileId
            ORDER BY i.StableKey, p.SkillCode;
            """;
        // The profile id is matched as text in "D" format, which must equal the format the write
        // methods bind, or no rows match.
        command.Parameters.AddWithValue("@profileId", profileId.ToString("D"));
        await using var reader = await command.ExecuteReaderAsync(ct);
        var results = new List<LearningItemProgress>();
        // Column 0 is the stable key and column 1 the skill code, so ReadProgress starts at offset
        // 2, where MasteryPercent sits.
        while (await reader.ReadAsync(ct))
            results.Add(ReadProgress(reader, profileId,
                new LearningItemReference(reader.GetString(0)),
                reader.GetString(1), 2));
        return results;
    }

    /// <summary>
    /// Looks up the single row for one learner, item and skill, and returns null when no such row
    /// exists.
    /// </summary>
    public async Task<LearningItemProgress?> GetProgressAsync(
        Guid profileId, LearningItemReference item, string skillCode,
        CancellationToken ct)
    {
        await _database.InitializeAsync(ct);
        await using var connection = _database.CreateWritableConnection();
        await connection.OpenAsync(ct);
        await using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT p.MasteryPercent, p.CorrectCount, p.IncorrectCount,
                   p.LastPracticedUtc, p.LastCorrectUtc, p.LastIncorrectUtc
            FROM LearningItemProgress p
            JOIN LearningItem i ON i.Id = p.LearningItemId
            WHERE p.LearnerProfileId = @profileId AND i.StableKey = @stableKey AND p.SkillCode = @skillCode;
            """;
        // AddIdentity binds @profileId, @stableKey and @skillCode, which are the three
        // placeholders this query uses.
        AddIdentity(command, profileId, item.StableKey, skillCode);
        await using var reader = await command.ExecuteReaderAsync(ct);
        // No key or skill column is selected here, so the passed item and skillCode are reused and
        // reading starts at offset 0.
        return await reader.ReadAsync(ct)
            ? ReadProgress(reader, profileId, item, skillCode, 0)
            : null;
    }

    /// <summary>
    /// Batch form for one skill: returns one entry per requested key that has a stored row, ordered
    /// by stable key, so keys with no progress are simply absent from the result.
    /// </summary>
    public async Task<IReadOnlyList<LearningItemProgress>> GetProgressAsync(
        Guid profileId, IReadOnlyCollection<LearningItemReference> items,
        string skillCode, CancellationToken ct)
    {
        // Returning before any database work also avoids building an empty IN () list, which
        // SQLite rejects.
        if (items.Count == 0) return [];
        await _database.InitializeAsync(ct);
        await using var connection = _database.CreateWritableConnection();
        await connection.OpenAsync(ct);
        await using var command = connection.CreateCommand();
        // Duplicate keys are removed with ordinal comparison, so items ["a","b","a"] give keys
        // ["a","b"], parameters @item0 and @item1, and the clause IN (@item0,@item1).
        var keys = items.Select(x => x.StableKey).Distinct(StringComparer.Ordinal).ToArray();
        var names = new string[keys.Length];
        for (var i = 0; i < keys.Length; i++)
        {
            names[i] = $"@item{i}"; command.Parameters.AddWithValue(names[i], keys[i]);
        }

        // Only the generated parameter names are placed into the SQL text; the key strings
        // themselves are bound as parameter values.
        command.CommandText = $"""
            SELECT i.StableKey, p.MasteryPercent, p.CorrectCount, p.IncorrectCount,
                   p.LastPracticedUtc, p.LastCorrectUtc, p.LastIncorrectUtc
            FROM LearningItemProgress p
            JOIN LearningItem i ON i.Id = p.LearningItemId
            WHERE p.LearnerProfileId = @profileId AND p.SkillCode = @skillCode AND i.StableKey IN ({string.Join(',', names)}) ORDER BY i.StableKey;
            """;
        command.Parameters.AddWithValue("@profileId", profileId.ToString("D"));
        command.Parameters.AddWithValue("@skillCode", skillCode);
        await using var reader = await command.ExecuteReaderAsync(ct);
        var results = new List<LearningItemProgress>();
        // Column 0 carries the stable key, so progress fields begin at offset 1.
        while (await reader.ReadAsync(ct))
            results.Add(ReadProgress(reader, profileId,
                new LearningItemReference(reader.GetString(0)), skillCode, 1));
        return results;
    }

    /// <summary>
    /// Lists the items the learner has confused with one expected item for one skill, ordered by
    /// the confused item's stable key.
    /// </summary>
    public async Task<IReadOnlyList<LearnerConfusion>> GetConfusionsAsync(
        Guid profileId, LearningItemReference expectedItem,
        string skillCode, CancellationToken ct)
    {
        await _database.InitializeAsync(ct);
        await using var connection = _database.CreateWritableConnection();
        await connection.OpenAsync(ct);
        await using var command = connection.CreateCommand();
        // LearningItem is joined twice, once to filter by the expected item's key and once to turn
        // each confused item's id back into its stable key.
        command.CommandText = """
            SELECT confused.StableKey, c.ConfusionPercent, c.ConfusionCount,
                   c.SuccessfulDiscriminationCount, c.LastUpdatedUtc
            FROM LearnerConfusion c
            JOIN LearningItem expected ON expected.Id = c.ExpectedLearningItemId
            JOIN LearningItem confused ON confused.Id = c.ConfusedWithLearningItemId
            WHERE c.LearnerProfileId = @profileId
              AND expected.StableKey = @expectedStableKey
              AND c.SkillCode = @skillCode
            ORDER BY confused.StableKey;
            """;
        command.Parameters.AddWithValue("@profileId", profileId.ToString("D"));
        command.Parameters.AddWithValue("@expectedStableKey", expectedItem.StableKey);
        command.Parameters.AddWithValue("@skillCode", skillCode);
        await using var reader = await command.ExecuteReaderAsync(ct);
        var results = new List<LearnerConfusion>();
        while (await reader.ReadAsync(ct))
        {
            // The ! on LastUpdatedUtc treats that column as always present, since every confusion
            // write in this class binds a non-null millisecond value for it.
            results.Add(new LearnerConfusion(
                profileId, expectedItem,
                new LearningItemReference(reader.GetString(0)),
                skillCode, reader.GetInt32(1), reader.GetInt64(2), reader.GetInt64(3),
                FromUnix(reader.GetInt64(4))!.Value));
        }

        return results;
    }
    /// <summary>
    /// Deletes every confusion row for the profile across all items and skills, and leaves progress
    /// rows untouched.
    /// </summary>
    public async Task ClearConfusionsAsync(Guid profileId, CancellationToken ct)
    {
        // An empty Guid is rejected before any database work, so this call can never target the
        // empty profile id.
        if (profileId == Guid.Empty) throw new ArgumentException("Learner profile ID is required.", nameof(profileId));
        await _database.InitializeAsync(ct);
        await using var connection = _database.CreateWritableConnection();
        await connection.OpenAsync(ct);
        await using var command = connection.CreateCommand();
        command.CommandText = "DELETE FROM LearnerConfusion WHERE LearnerProfileId=@profileId;";
        command.Parameters.AddWithValue("@profileId", profileId.ToString("D"));
        await command.ExecuteNonQueryAsync(ct);
    }
    /// <summary>
    /// Writes one progress row and its confusion rows as a single unit: either all of them are
    /// stored or, on any exception, none are.
    /// </summary>
    public async Task SaveCurrentStateAsync(
        LearningItemProgress progress,
        IReadOnlyCollection<LearnerConfusion> confusions,
        CancellationToken ct)
    {
        await _database.InitializeAsync(ct);
        await using var connection = _database.CreateWritableConnection();
        await connection.OpenAsync(ct);
        await using var tx = connection.BeginTransaction();
        try
        {
            // The expected item's id is resolved once and reused both for the progress row and as
            // the expected side of every confusion.
            var expectedId = await EnsureItemAsync(
                connection, tx, progress.LearningItem.StableKey, ct);
            await UpsertProgressAsync(connection, tx, progress, expectedId, ct);
            foreach (var confusion in confusions)
            {
                // Each confusion must share the progress row's learner, skill and item; a mismatch
                // throws inside the try, so the rollback also undoes the progress upsert already
                // made.
                if (confusion.LearnerProfileId != progress.LearnerProfileId ||
                    confusion.SkillCode != progress.SkillCode ||
                    confusion.ExpectedItem != progress.LearningItem)
                    throw new ArgumentException(
                        "All confusion updates must match the saved progress learner, item, and skill.",
                        nameof(confusions));

                var confusedId = await EnsureItemAsync(
                    connection, tx, confusion.ConfusedWithItem.StableKey, ct);
                await UpsertConfusionAsync(connection, tx, confusion, expectedId, confusedId, ct);
            }

            await tx.CommitAsync(ct);
        }
        catch
        {
            // CancellationToken.None lets the rollback run even when the failure came from a
            // cancelled token.
            await tx.RollbackAsync(CancellationToken.None);
            throw;
        }
    }

    /// <summary>
    /// Inserts progress rows only where none exist yet for that learner, item and skill; existing
    /// rows keep their stored values, and an empty collection returns before any database work.
    /// </summary>
    public async Task EnsureProgressAsync(
        IReadOnlyCollection<LearningItemProgress> progress,
        CancellationToken ct)
    {
        if (progress.Count == 0) return;
        await _database.InitializeAsync(ct);
        await using var connection = _database.CreateWritableConnection();
        await connection.OpenAsync(ct);
        await using var tx = connection.BeginTransaction();
        try
        {
            // All rows share one transaction, so a failure on any row rolls back both the earlier
            // inserts and any LearningItem rows created for them.
            foreach (var row in progress)
            {
                var itemId = await EnsureItemAsync(
                    connection, tx, row.LearningItem.StableKey, ct);
                await using var command = connection.CreateCommand();
                command.Transaction = tx;
                command.CommandText = """
                    INSERT INTO LearningItemProgress(
                        LearnerProfileId, LearningItemId, SkillCode, MasteryPercent,
                        CorrectCount, IncorrectCount, LastPracticedUtc, LastCorrectUtc, LastIncorrectUtc)
                    VALUES(@profileId, @itemId, @skillCode, @masteryPercent,
                        @correctCount, @incorrectCount, @lastPracticedUtc, @lastCorrectUtc, @lastIncorrectUtc)
                    ON CONFLICT(LearnerProfileId, LearningItemId, SkillCode) DO NOTHING;
                    """;
                AddProgressParameters(command, row, itemId);
                await command.ExecuteNonQueryAsync(ct);
            }

            await tx.CommitAsync(ct);
        }
        catch
        {
            await tx.RollbackAsync(CancellationToken.None);
            throw;
        }
    }

    /// <summary>
    /// Returns the numeric id for a stable key, creating the LearningItem row first if it is
    /// missing, so it gives the same id whether the key is new or already stored.
    /// </summary>
    private static async Task<long> EnsureItemAsync(
        SqliteConnection connection, SqliteTransaction tx,
        string stableKey, CancellationToken ct)
    {
        await using var insert = connection.CreateCommand();
        insert.Transaction = tx;
        insert.CommandText = """
            INSERT INTO LearningItem(StableKey) VALUES(@stableKey)
            ON CONFLICT(StableKey) DO NOTHING;
            """;
        insert.Parameters.AddWithValue("@stableKey", stableKey);
        // The insert is ignored when the key already exists, so the select that follows runs in
        // both cases and, being on the same transaction, also sees a row inserted just now.
        await insert.ExecuteNonQueryAsync(ct);
        await using var select = connection.CreateCommand();
        select.Transaction = tx;
        select.CommandText = "SELECT Id FROM LearningItem WHERE StableKey = @stableKey;";
        select.Parameters.AddWithValue("@stableKey", stableKey);
        return Convert.ToInt64(await select.ExecuteScalarAsync(ct));
    }

    /// <summary>
    /// Inserts the progress row or, when the learner, item and skill already have one, overwrites
    /// its mastery, counts and all three timestamps with the new values.
    /// </summary>
    private static async Task UpsertProgressAsync(
        SqliteConnection connection, SqliteTransaction tx,
        LearningItemProgress p, long itemId, CancellationToken ct)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = tx;
        command.CommandText = """
            INSERT INTO LearningItemProgress(
                LearnerProfileId, LearningItemId, SkillCode, MasteryPercent,
                CorrectCount, IncorrectCount, LastPracticedUtc, LastCorrectUtc, LastIncorrectUtc)
            VALUES(@profileId, @itemId, @skillCode, @masteryPercent,
                @correctCount, @incorrectCount, @lastPracticedUtc, @lastCorrectUtc, @lastIncorrectUtc)
            ON CONFLICT(LearnerProfileId, LearningItemId, SkillCode) DO UPDATE SET
                MasteryPercent = excluded.MasteryPercent,
                CorrectCount = excluded.CorrectCount,
                IncorrectCount = excluded.IncorrectCount,
                LastPracticedUtc = excluded.LastPracticedUtc,
                LastCorrectUtc = excluded.LastCorrectUtc,
                LastIncorrectUtc = excluded.LastIncorrectUtc;
            """;
        AddProgressParameters(command, p, itemId);
        await command.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Shared by the insert-only and upsert paths so both bind the same names and formats.
    /// </summary>
    private static void AddProgressParameters(SqliteCommand command, LearningItemProgress p, long itemId)
    {
        command.Parameters.AddWithValue("@profileId", p.LearnerProfileId.ToString("D"));
        command.Parameters.AddWithValue("@itemId", itemId);
        command.Parameters.AddWithValue("@skillCode", p.SkillCode);
        // Mastery is bound as a double and read back with Convert.ToDecimal, so it is stored as a
        // floating-point value, not as an exact decimal.
        command.Parameters.AddWithValue("@masteryPercent", (double)p.MasteryPercent);
        command.Parameters.AddWithValue("@correctCount", p.CorrectCount);
        command.Parameters.AddWithValue("@incorrectCount", p.IncorrectCount);
        AddNullable(command, "@lastPracticedUtc", p.LastPracticedUtc);
        AddNullable(command, "@lastCorrectUtc", p.LastCorrectUtc);
        AddNullable(command, "@lastIncorrectUtc", p.LastIncorrectUtc);
    }

    /// <summary>
    /// Inserts the confusion row or, on a matching learner, item pair and skill, replaces its
    /// percent, both counts and its timestamp.
    /// </summary>
    private static async Task UpsertConfusionAsync(
        SqliteConnection connection, SqliteTransaction tx,
        LearnerConfusion c, long expectedId, long confusedId, CancellationToken ct)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = tx;
        command.CommandText = """
            INSERT INTO LearnerConfusion(
                LearnerProfileId, ExpectedLearningItemId, ConfusedWithLearningItemId, SkillCode,
                ConfusionPercent, ConfusionCount, SuccessfulDiscriminationCount, LastUpdatedUtc)
            VALUES(@profileId, @expectedItemId, @confusedItemId, @skillCode,
                @confusionPercent, @confusionCount, @successfulCount, @lastUpdatedUtc)
            ON CONFLICT(LearnerProfileId, ExpectedLearningItemId, ConfusedWithLearningItemId, SkillCode) DO UPDATE SET
                ConfusionPercent = excluded.ConfusionPercent,
                ConfusionCount = excluded.ConfusionCount,
                SuccessfulDiscriminationCount = excluded.SuccessfulDiscriminationCount,
                LastUpdatedUtc = excluded.LastUpdatedUtc;
            """;
        command.Parameters.AddWithValue("@profileId", c.LearnerProfileId.ToString("D"));
        command.Parameters.AddWithValue("@expectedItemId", expectedId);
        command.Parameters.AddWithValue("@confusedItemId", confusedId);
        command.Parameters.AddWithValue("@skillCode", c.SkillCode);
        command.Parameters.AddWithValue("@confusionPercent", c.ConfusionPercent);
        command.Parameters.AddWithValue("@confusionCount", c.ConfusionCount);
        command.Parameters.AddWithValue("@successfulCount", c.SuccessfulDiscriminationCount);
        // LastUpdatedUtc is stored as Unix milliseconds, the unit FromUnix reads back.
        command.Parameters.AddWithValue("@lastUpdatedUtc", c.LastUpdatedUtc.ToUnixTimeMilliseconds());
        await command.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Reads six consecutive columns starting at offset: mastery, correct count, incorrect count,
    /// then the practiced, correct and incorrect timestamps, any of which may be NULL.
    /// </summary>
    private static LearningItemProgress ReadProgress(
        SqliteDataReader r, Guid profileId, LearningItemReference item,
        string skill, int offset) => new(
            profileId, item, skill,
            Convert.ToDecimal(r.GetDouble(offset)),
            r.GetInt64(offset + 1), r.GetInt64(offset + 2),
            FromUnix(r.IsDBNull(offset + 3) ? null : r.GetInt64(offset + 3)),
            FromUnix(r.IsDBNull(offset + 4) ? null : r.GetInt64(offset + 4)),
            FromUnix(r.IsDBNull(offset + 5) ? null : r.GetInt64(offset + 5)));

    /// <summary>
    /// Turns stored Unix milliseconds back into a UTC DateTimeOffset and passes null through
    /// unchanged.
    /// </summary>
    private static DateTimeOffset? FromUnix(long? value) =>
        value is null ? null : DateTimeOffset.FromUnixTimeMilliseconds(value.Value);

    private static void AddIdentity(
        SqliteCommand c, Guid id, string key, string skill)
    {
        c.Parameters.AddWithValue("@profileId", id.ToString("D"));
        c.Parameters.AddWithValue("@stableKey", key);
        c.Parameters.AddWithValue("@skillCode", skill);
    }

    /// <summary>
    /// Binds DBNull.Value for a missing timestamp so the column is stored as NULL rather than left
    /// unbound.
    /// </summary>
    private static void AddNullable(
        SqliteCommand c, string name, DateTimeOffset? value) =>
        c.Parameters.AddWithValue(name, value is null ? DBNull.Value : value.Value.ToUnixTimeMilliseconds());
}
