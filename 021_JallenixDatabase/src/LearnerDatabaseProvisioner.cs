using Jallenix.Queries;
using Microsoft.Data.Sqlite;

namespace Jallenix.Database;

/// <summary>
/// Brings a learner database to the current schema: every migration not yet recorded in
/// SchemaMigration runs once, in version order, each in its own transaction with its record.
/// </summary>
public sealed class LearnerDatabaseProvisioner
{
    private static readonly (long Version, string Name, string Sql)[] Migrations =
    [
        (1, "LearnerProfilesAndProgress", Query.LearnerMigration1),
        (2, "LearnerQuests", Query.LearnerMigration2),
        (3, "UserQuests", Query.LearnerMigration3),
        (4, "UserPhrases", Query.LearnerMigration4),
        (5, "UserQuestItemObservations", Query.LearnerMigration5),
        (6, "UserQuestItemContextualMeaning", Query.LearnerMigration6),
        (7, "LearnerExamples", Query.LearnerMigration7)
    ];

    /// <summary>
    /// Migrates the open connection's database; throws InvalidDataException when it records a
    /// version newer than this app knows.
    /// </summary>
    public async Task ProvisionAsync(SqliteConnection connection, CancellationToken ct)
    {
        await ExecuteAsync(connection, null, Query.LearnerSchemaMigrationBootstrap, ct);
        var applied = new HashSet<long>();
        await using (var command = connection.CreateCommand())
        {
            command.CommandText = Query.LearnerAppliedMigrations;
            await using var reader = await command.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct))
                applied.Add(reader.GetInt64(0));
        }

        if (applied.Any(version => version > Migrations[^1].Version))
            throw new InvalidDataException("The learner data comes from a newer version of the app.");

        foreach (var (version, name, sql) in Migrations.Where(m => !applied.Contains(m.Version)))
        {
            // Disposing the transaction without a commit rolls the migration back.
            await using var tx = connection.BeginTransaction();
            await ExecuteAsync(connection, tx, sql, ct);
            await ExecuteAsync(connection, tx, Query.LearnerRecordMigration, ct,
                ("@version", version), ("@name", name),
                ("@appliedUtc", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()));
            await tx.CommitAsync(ct);
        }
    }

    private static async Task ExecuteAsync(
        SqliteConnection connection, SqliteTransaction? tx, string sql, CancellationToken ct,
        params (string Name, object Value)[] parameters)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = tx;
        command.CommandText = sql;
        foreach (var (name, value) in parameters)
            command.Parameters.AddWithValue(name, value);
        await command.ExecuteNonQueryAsync(ct);
    }
}
