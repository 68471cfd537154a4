/*
 * Keeps learner profiles in SQLite, including one local profile that is created on first request
 * from the configured language codes. GetOrCreateLocalProfileAsync holds a one-slot semaphore
 * around its read-then-insert, so concurrent callers of the same repository instance cannot both
 * find an empty table and insert two profiles. Reads go through ReadAsync, which maps the first
 * row of a query to a LearnerProfile. Ids are stored as "D"-format strings and timestamps as Unix
 * milliseconds, and ReadAsync converts them back the same way. Each public method initializes the
 * database and opens its own connection.
 */
using Jallenix.Common.Configuration;
using Jallenix.Interface.Data.Learning;
using Jallenix.Interface.Database;
using Jallenix.Models.Learning;
using Microsoft.Data.Sqlite;

namespace Jallenix.Data.Learning;

public sealed class SqliteLearnerProfileRepository : ILearnerProfileRepository
{
    /// <summary>
    /// The local profile is the oldest row by CreatedUtc, with Id breaking ties, so the same
    /// profile is chosen every time even if several exist.
    /// </summary>
    private const string LocalProfileSql = """
        SELECT Id, TargetLanguageCode, ExplanationLanguageCode, CreatedUtc, LastUsedUtc
        FROM LearnerProfile ORDER BY CreatedUtc, Id LIMIT 1;
        """;

    private const string ByIdSql = """
        SELECT Id, TargetLanguageCode, ExplanationLanguageCode, CreatedUtc, LastUsedUtc
        FROM LearnerProfile WHERE Id = @id;
        """;

    private readonly ILearnerDatabaseService _database;
    private readonly LearnerConfig _config;
    /// <summary>
    /// Guards only this instance's create path; other instances or processes are not covered by it.
    /// </summary>
    private readonly SemaphoreSlim _createGate = new(1, 1);

    public SqliteLearnerProfileRepository(ILearnerDatabaseService database, LearnerConfig config)
    {
        _database = database;
        _config = config;
    }

    public async Task<LearnerProfile> GetOrCreateLocalProfileAsync(CancellationToken cancellationToken)
    {
        // If the wait is cancelled, the exception is thrown before the try block, so Release is
        // not called for a slot that was never taken.
        await _createGate.WaitAsync(cancellationToken);

        try
        {
            await _database.InitializeAsync(cancellationToken);
            await using var connection = _database.CreateWritableConnection();
            await connection.OpenAsync(cancellationToken);
            var existing = await ReadAsync(connection, LocalProfileSql, id: null, cancellationToken);

            if (existing is not null)
            {
                return existing;
            }

            // Configuration is checked only when a profile must be created, so blank language
            // codes do not prevent loading an existing profile.
            ValidateConfig();
            var now = DateTimeOffset.UtcNow;
            // The same instant is used for creation and last use. The returned object keeps full
            // tick precision, while the stored row is truncated to whole milliseconds, so a later
            // read can differ slightly.
            var profile = new LearnerProfile(
                Guid.NewGuid(),
                _config.TargetLanguageCode,
                _config.ExplanationLanguageCode,
                now,
                now);

            await using var command = connection.CreateCommand();
            command.CommandText = """
                INSERT INTO LearnerProfile(Id, TargetLanguageCode, ExplanationLanguageCode, CreatedUtc, LastUsedUtc)
                VALUES(@id, @targetLanguageCode, @explanationLanguageCode, @createdUtc, @lastUsedUtc);
                """;

            AddProfileParameters(command, profile);
            await command.ExecuteNonQueryAsync(cancellationToken);

            return profile;
        }
        finally
        {
            _createGate.Release();
        }
    }

    public async Task<LearnerProfile?> GetByIdAsync(Guid learnerProfileId, CancellationToken cancellationToken)
    {
        await _database.InitializeAsync(cancellationToken);
        await using var connection = _database.CreateWritableConnection();
        await connection.OpenAsync(cancellationToken);

        return await ReadAsync(connection, ByIdSql, learnerProfileId, cancellationToken);
    }

    public async Task UpdateLastUsedAsync(
        Guid learnerProfileId,
        DateTimeOffset lastUsedUtc,
        CancellationToken cancellationToken)
    {
        await _database.InitializeAsync(cancellationToken);
        await using var connection = _database.CreateWritableConnection();
        await connection.OpenAsync(cancellationToken);

        await using var command = connection.CreateCommand();
        command.CommandText = """
            UPDATE LearnerProfile SET LastUsedUtc = @lastUsedUtc WHERE Id = @id;
            """;
        command.Parameters.AddWithValue("@id", learnerProfileId.ToString("D"));
        command.Parameters.AddWithValue("@lastUsedUtc", lastUsedUtc.ToUnixTimeMilliseconds());

        // Zero affected rows means no profile has this id. The method throws rather than silently
        // doing nothing.
        if (await command.ExecuteNonQueryAsync(cancellationToken) == 0)
        {
            throw new InvalidOperationException($"Learner profile '{learnerProfileId}' does not exist.");
        }
    }

    private void ValidateConfig()
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(_config.TargetLanguageCode);
        ArgumentException.ThrowIfNullOrWhiteSpace(_config.ExplanationLanguageCode);
    }

    private static async Task<LearnerProfile?> ReadAsync(
        SqliteConnection connection,
        string sql,
        Guid? id,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = sql;

        // A null id is for queries without an @id placeholder, such as LocalProfileSql.
        if (id is not null)
        {
            command.Parameters.AddWithValue("@id", id.Value.ToString("D"));
        }

        await using var reader = await command.ExecuteReaderAsync(cancellationToken);

        // Only the first row is used, and an empty result becomes null.
        if (!await reader.ReadAsync(cancellationToken))
        {
            return null;
        }

        // The column ordinals must match the SELECT lists in both SQL constants. For example, a
        // stored value of 1500 becomes 1.5 seconds after the Unix epoch.
        return new LearnerProfile(
            Guid.Parse(reader.GetString(0)),
            reader.GetString(1),
            reader.GetString(2),
            DateTimeOffset.FromUnixTimeMilliseconds(reader.GetInt64(3)),
            DateTimeOffset.FromUnixTimeMilliseconds(reader.GetInt64(4)));
    }

    /// <summary>
    /// The parameter names must match the placeholders in the INSERT statement. Timestamps use the
    /// same millisecond encoding that ReadAsync decodes.
    /// </summary>
    private static void AddProfileParameters(SqliteCommand command, LearnerProfile profile)
    {
        command.Parameters.AddWithValue("@id", profile.Id.ToString("D"));
        command.Parameters.AddWithValue("@targetLanguageCode", profile.TargetLanguageCode);
        command.Parameters.AddWithValue("@explanationLanguageCode", profile.ExplanationLanguageCode);
        command.Parameters.AddWithValue("@createdUtc", profile.CreatedUtc.ToUnixTimeMilliseconds());
        command.Parameters.AddWithValue("@lastUsedUtc", profile.LastUsedUtc.ToUnixTimeMilliseconds());
    }
}
