using Jallenix.Interface.Data.Quests;
using Jallenix.Interface.Database;
using Jallenix.Models.Quests;
using Jallenix.Queries;
using Microsoft.Data.Sqlite;

namespace Jallenix.Data.Quests;

/// <summary>
/// Searches the installed marketplace catalog; until one is installed every result is empty.
/// </summary>
public sealed class SqliteMarketplaceRepository(IMarketplaceDatabaseService database) : IMarketplaceRepository
{
    /// <summary>
    /// Typed text matches quests whose title or description has words starting with every typed
    /// word; results are ordered by title.
    /// </summary>
    public async Task<IReadOnlyList<MarketplaceQuest>> SearchAsync(MarketplaceFilter filter, CancellationToken cancellationToken)
    {
        if (!database.HasCatalog) return [];
        await using var connection = database.CreateReadOnlyConnection();
        await connection.OpenAsync(cancellationToken);
        return await connection.ReadAllAsync(
            Query.Marketplace.Search,
            [
                ("$text", MatchExpression(filter.Text)), ("$target", filter.TargetLanguageCode), ("$metadata", filter.MetadataLanguageCode),
                ("$scheme", filter.DifficultyScheme), ("$difficulty", filter.DifficultyCode), ("$free", filter.IsFree is { } free ? (free ? 1 : 0) : null),
                ("$tag", filter.Tag), ("$limit", filter.Limit), ("$offset", filter.Offset),
            ],
            reader =>
            {
                string? Text(int column) => reader.IsDBNull(column) ? null : reader.GetString(column);
                return new MarketplaceQuest(
                    reader.GetGuid(0), reader.GetString(1), reader.GetString(2), Text(3), reader.GetString(4),
                    reader.GetString(5), Text(6), Text(7), Text(8), reader.GetInt32(9), reader.GetInt32(10),
                    reader.GetString(11), reader.GetString(12), reader.GetInt64(13), reader.GetBoolean(14));
            },
            cancellationToken);
    }

    /// <summary>
    /// A difficulty without a scheme is listed with an empty one.
    /// </summary>
    public async Task<MarketplaceFilterOptions> GetFilterOptionsAsync(CancellationToken cancellationToken)
    {
        if (!database.HasCatalog) return new([], [], []);
        await using var connection = database.CreateReadOnlyConnection();
        await connection.OpenAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        command.CommandText = Query.Marketplace.FilterOptions;
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        List<string> languages = [], tags = [];
        List<MarketplaceDifficulty> difficulties = [];
        while (await reader.ReadAsync(cancellationToken)) languages.Add(reader.GetString(0));
        await reader.NextResultAsync(cancellationToken);
        while (await reader.ReadAsync(cancellationToken)) difficulties.Add(new(reader.IsDBNull(0) ? "" : reader.GetString(0), reader.GetString(1)));
        await reader.NextResultAsync(cancellationToken);
        while (await reader.ReadAsync(cancellationToken)) tags.Add(reader.GetString(0));
        return new(languages, difficulties, tags);
    }

    /// <summary>
    /// Each typed word becomes a quoted prefix term, so quotes and full-text operators in the text
    /// are matched as plain words; blank text gives null, which turns the text filter off.
    /// </summary>
    private static string? MatchExpression(string? text)
    {
        var words = text?.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries) ?? [];
        return words.Length == 0 ? null : string.Join(' ', words.Select(word => $"\"{word.Replace("\"", "\"\"")}\"*"));
    }
}
