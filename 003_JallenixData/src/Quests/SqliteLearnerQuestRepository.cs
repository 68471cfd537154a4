/*
 * Stores each learner profile's quest selections in the learner database. Every call first awaits
 * database initialization and then opens a fresh writable connection. Saving runs in one
 * transaction: it upserts the selection, then for each introduced progress row it ensures the
 * learning item exists, reads its id, and inserts progress only if none is there yet. Any failure
 * rolls the whole transaction back and rethrows.
 */
using Jallenix.Interface.Data.Quests;
using Jallenix.Interface.Database;
using Jallenix.Models.Learning;
using Jallenix.Models.Quests;
using Jallenix.Queries;
using Microsoft.Data.Sqlite;

namespace Jallenix.Data.Quests;

/// <summary>
/// Reads and writes each learner's quest selections in the learner database.
/// </summary>
public sealed class SqliteLearnerQuestRepository(ILearnerDatabaseService database)
    : ILearnerQuestRepository
{
    private readonly ILearnerDatabaseService _database = database;

    /// <summary>
    /// Selections ordered by quest stable key; inactive ones only when activeOnly is false.
    /// </summary>
    public async Task<IReadOnlyList<LearnerQuestSelection>> GetAsync(
        Guid profileId, bool activeOnly, CancellationToken ct)
    {
        await _database.InitializeAsync(ct);
        await using var connection = _database.CreateWritableConnection();
        await connection.OpenAsync(ct);
        // The profile id is bound as a "D"-format string and activeOnly as 1 or 0. A stored active
        // flag counts as true only when it equals 1.
        return await connection.ReadAllAsync(Query.LearnerQuestGet,
            [("@profileId", profileId.ToString("D")), ("@activeOnly", activeOnly ? 1 : 0)],
            reader => new LearnerQuestSelection(profileId, reader.GetString(0), reader.GetString(1), reader.GetInt64(2) == 1), ct);
    }

    /// <summary>
    /// Saves the selection alone, with no progress rows.
    /// </summary>
    public Task UpsertAsync(LearnerQuestSelection selection, CancellationToken ct) =>
        UpsertWithIntroductionsAsync(selection, null, ct);

    /// <summary>
    /// Saves the selection and inserts the introduced progress rows that are still missing, in one
    /// transaction; existing progress is left as it is.
    /// </summary>
    public async Task UpsertWithIntroductionsAsync(
        LearnerQuestSelection selection,
        IReadOnlyCollection<LearningItemProgress>? introductions,
        CancellationToken ct)
    {
        await _database.InitializeAsync(ct);
        await using var connection = _database.CreateWritableConnection();
        await connection.OpenAsync(ct);
        await using var tx = connection.BeginTransaction();
        try
        {
            await using (var upsert = Command(connection, tx, Query.LearnerQuestUpsert,
                ("@profileId", selection.LearnerProfileId.ToString("D")),
                ("@questStableKey", selection.QuestStableKey),
                ("@optionCode", selection.SelectedOptionCode),
                ("@isActive", selection.IsActive ? 1 : 0)))
                await upsert.ExecuteNonQueryAsync(ct);

            // A null introductions collection is treated as empty.
            foreach (var row in introductions ?? [])
            {
                // The ensure step must run first so the id lookup below finds the item. The lookup
                // runs while the insert's parameters are built, and its scalar is converted to a
                // long.
                await using (var ensure = Command(connection, tx, Query.LearnerEnsureItem, ("@stableKey", row.LearningItem.StableKey)))
                    await ensure.ExecuteNonQueryAsync(ct);
                await using var getId = Command(connection, tx, Query.LearnerGetItemId, ("@stableKey", row.LearningItem.StableKey));
                await using var insert = Command(connection, tx, Query.LearnerInsertProgressIfMissing,
                    ("@profileId", row.LearnerProfileId.ToString("D")),
                    ("@itemId", Convert.ToInt64(await getId.ExecuteScalarAsync(ct))),
                    ("@skillCode", row.SkillCode),
                    ("@masteryPercent", (double)row.MasteryPercent),
                    ("@correctCount", row.CorrectCount),
                    ("@incorrectCount", row.IncorrectCount),
                    ("@lastPracticedUtc", UnixOrNull(row.LastPracticedUtc)),
                    ("@lastCorrectUtc", UnixOrNull(row.LastCorrectUtc)),
                    ("@lastIncorrectUtc", UnixOrNull(row.LastIncorrectUtc)));
                await insert.ExecuteNonQueryAsync(ct);
            }

            await tx.CommitAsync(ct);
        }
        catch
        {
            // Rollback ignores the caller's token, so a cancelled ct cannot stop the undo; the
            // original exception is then rethrown.
            await tx.RollbackAsync(CancellationToken.None);
            throw;
        }
    }

    /// <summary>
    /// Builds a command bound to the open transaction. Microsoft.Data.Sqlite requires a command's
    /// Transaction to be set while its connection has a pending transaction. Values must not be
    /// null; missing values are passed as DBNull.Value.
    /// </summary>
    private static SqliteCommand Command(
        SqliteConnection connection, SqliteTransaction tx, string sql, params (string Name, object Value)[] parameters)
    {
        var command = connection.CreateCommand();
        command.Transaction = tx;
        command.CommandText = sql;
        foreach (var (name, value) in parameters)
            command.Parameters.AddWithValue(name, value);
        return command;
    }

    /// <summary>
    /// Timestamps are stored as Unix milliseconds, so one second after the epoch is stored as 1000;
    /// a missing time becomes a database null.
    /// </summary>
    private static object UnixOrNull(DateTimeOffset? value) =>
        value is null ? DBNull.Value : value.Value.ToUnixTimeMilliseconds();
}
