using Jallenix.Interface.Database;
using Microsoft.Data.Sqlite;

namespace Jallenix.Data;

/// <summary>
/// Shared steps of the content repositories: an open read-only content connection, and a query
/// run with its parameters bound and every row read.
/// </summary>
internal static class SqliteContentQueries
{
    public static async Task<SqliteConnection> OpenContentAsync(this IContentDatabaseService database, CancellationToken cancellationToken)
    {
        await database.InitializeAsync(cancellationToken);
        var connection = database.CreateReadOnlyLanguageContentConnection();
        await connection.OpenAsync(cancellationToken);
        return connection;
    }

    /// <summary>
    /// Binds each (name, value) pair as given, a null value as DBNull.
    /// </summary>
    public static async Task<List<T>> ReadAllAsync<T>(
        this SqliteConnection connection,
        string sql,
        IEnumerable<(string Name, object? Value)> parameters,
        Func<SqliteDataReader, T> read,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = sql;
        foreach (var (name, value) in parameters)
            command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        var rows = new List<T>();
        while (await reader.ReadAsync(cancellationToken))
            rows.Add(read(reader));
        return rows;
    }

    /// <summary>
    /// Splits a char(31)-joined column; NULL or '' gives an empty list.
    /// </summary>
    public static string[] ReadList(this SqliteDataReader reader, int ordinal) =>
        reader.IsDBNull(ordinal) ? [] : reader.GetString(ordinal).Split('\u001f', StringSplitOptions.RemoveEmptyEntries);

    /// <summary>
    /// The search parameters of the meaning queries: exact, prefix and contains.
    /// </summary>
    public static (string, object?)[] MeaningSearchParameters(string searchText, string learnerLanguageCode) =>
        [("@search", searchText), ("@startsWith", searchText + "%"), ("@contains", "%" + searchText + "%"), ("@LearnerLanguageCode", learnerLanguageCode)];
}
