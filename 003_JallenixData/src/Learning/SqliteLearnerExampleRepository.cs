/*
 * Stores and fetches one free-text example for each pair of learner profile and content-item
 * stable key, in a SQLite table. Each call first awaits the database service's initialization,
 * then opens its own writable connection and disposes it when done, so no connection is shared
 * between calls. Profile ids are written and matched as "D"-format GUID strings, so both methods
 * must keep that format to find each other's rows.
 */
using Jallenix.Interface.Data.Learning;
using Jallenix.Interface.Database;

namespace Jallenix.Data.Learning;

public sealed class SqliteLearnerExampleRepository : ILearnerExampleRepository
{
    private ILearnerDatabaseService database;

    public SqliteLearnerExampleRepository(ILearnerDatabaseService database)
    {
        this.database = database;
    }

    public async Task<string?> GetAsync(
        Guid learnerProfileId,
        string contentItemStableKey,
        CancellationToken cancellationToken)
    {
        await this.database.InitializeAsync(cancellationToken);
        var connection = this.database.CreateWritableConnection();
        await using (connection)
        {
            await connection.OpenAsync(cancellationToken);
            var command = connection.CreateCommand();
            await using (command)
            {
                command.CommandText =
                    """
                    SELECT Text FROM LearnerExample WHERE LearnerProfileId=@profileId AND ContentItemStableKey=@stableKey;
                    """;
                command.Parameters.AddWithValue("@profileId", learnerProfileId.ToString("D"));
                command.Parameters.AddWithValue("@stableKey", contentItemStableKey);
                var result = await command.ExecuteScalarAsync(cancellationToken);
                // ExecuteScalarAsync yields null when no row matches, and the `as string` cast
                // also turns any non-text value into null, so callers see null for a missing
                // example.
                return result as string;
            }
        }
    }

    public async Task SaveAsync(
        Guid learnerProfileId,
        string contentItemStableKey,
        string text,
        CancellationToken cancellationToken)
    {
        // Only saving checks its inputs; GetAsync passes any key straight to the query.
        ArgumentException.ThrowIfNullOrWhiteSpace(contentItemStableKey);
        ArgumentException.ThrowIfNullOrWhiteSpace(text);
        await this.database.InitializeAsync(cancellationToken);
        var connection = this.database.CreateWritableConnection();
        await using (connection)
        {
            await connection.OpenAsync(cancellationToken);
            var command = connection.CreateCommand();
            await using (command)
            {
                // The ON CONFLICT target depends on a unique constraint over (LearnerProfileId,
                // ContentItemStableKey), so saving again for the same pair replaces the text
                // instead of adding a row.
                command.CommandText =
                    """
                    INSERT INTO LearnerExample(LearnerProfileId,ContentItemStableKey,Text)
                    VALUES(@profileId,@stableKey,@text)
                    ON CONFLICT(LearnerProfileId,ContentItemStableKey) DO UPDATE SET Text=excluded.Text;
                    """;
                command.Parameters.AddWithValue("@profileId", learnerProfileId.ToString("D"));
                command.Parameters.AddWithValue("@stableKey", contentItemStableKey);
                // The text is trimmed before it is stored, and the whitespace check above
                // guarantees the trimmed value is not empty.
                command.Parameters.AddWithValue("@text", text.Trim());
                await command.ExecuteNonQueryAsync(cancellationToken);
            }
        }
    }
}
