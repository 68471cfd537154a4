/*
 * Loads character data from the content database in three ways: for one lexeme form, by stable
 * key, or by a search on meaning. It also lists the writing systems that search can filter on.
 * Each public method opens its own content connection. The two detail paths read base rows with
 * ReadGrapheme and then pass the same open connection to LoadDetailsAsync. That method runs, one
 * after another, the queries for meanings, readings with their type presentations, top-level
 * components and mnemonic assets. Meanings and reading-type labels use the configured learner
 * language code.
 */
using Jallenix.Common.Configuration;
using Jallenix.Interface.Data.Dictionary;
using Jallenix.Interface.Database;
using Jallenix.Models.Content;
using Jallenix.Models.Dictionary;
using Jallenix.Models.Writing;
using Jallenix.Queries;
using Microsoft.Data.Sqlite;

namespace Jallenix.Data.Dictionary;

/// <summary>
/// Reads characters, their meanings, readings, components and images from the content database,
/// with meanings and reading-type labels in the learner language.
/// </summary>
public sealed class SqliteGraphemeRepository(IContentDatabaseService database, AppConfig appConfig)
    : IGraphemeRepository
{
    /// <summary>
    /// The kanji of one lexeme form in their order in the form.
    /// </summary>
    public async Task<IReadOnlyList<GraphemeDetails>> GetGraphemeDetailsForFormAsync(
        long lexemeFormId,
        CancellationToken cancellationToken)
    {
        await using var connection = await database.OpenContentAsync(cancellationToken);
        var graphemes = await connection.ReadAllAsync(Query.GraphemesForForm, [("@lexemeFormId", lexemeFormId)], ReadGrapheme, cancellationToken);
        var details = new List<GraphemeDetails>();
        // Each character's details load in turn on the one connection, so the result keeps the
        // query's order. A form with three kanji runs the detail queries three times.
        foreach (var grapheme in graphemes)
            details.Add(await LoadDetailsAsync(connection, grapheme, cancellationToken));
        return details;
    }

    /// <summary>
    /// Null for an unknown key.
    /// </summary>
    public async Task<GraphemeDetails?> GetGraphemeDetailsAsync(
        string stableKey,
        CancellationToken cancellationToken)
    {
        await using var connection = await database.OpenContentAsync(cancellationToken);
        var graphemes = await connection.ReadAllAsync(Query.GraphemeByStableKey, [("@stableKey", stableKey)], ReadGrapheme, cancellationToken);
        // Only the first row is used when the key matches more than one.
        return graphemes.Count == 0 ? null : await LoadDetailsAsync(connection, graphemes[0], cancellationToken);
    }

    /// <summary>
    /// Characters whose learner-language meaning is, starts with or contains the text, best match
    /// first; a null writing system code means all.
    /// </summary>
    public async Task<IReadOnlyList<GraphemeMeaningSearchResult>> SearchByMeaningAsync(
        string searchText,
        string? writingSystemCode,
        CancellationToken cancellationToken)
    {
        await using var connection = await database.OpenContentAsync(cancellationToken);
        // Columns 0 to 6 map in order to the result's key, text, writing system code and name,
        // meaning list and two integers.
        return await connection.ReadAllAsync(
            Query.GraphemeReferenceMeaningSearch,
            [.. SqliteContentQueries.MeaningSearchParameters(searchText, appConfig.LearnerLanguageCode), ("@writingSystemCode", writingSystemCode)],
            reader => new GraphemeMeaningSearchResult(
                reader.GetString(0), reader.GetString(1), new WritingSystem(reader.GetString(2), reader.GetString(3)),
                reader.ReadList(4), reader.GetInt32(5), reader.GetInt32(6)),
            cancellationToken);
    }

    /// <summary>
    /// The writing systems that words or characters with a meaning are written in, by name.
    /// </summary>
    public async Task<IReadOnlyList<WritingSystem>> GetAvailableSearchWritingSystemsAsync(
        CancellationToken cancellationToken)
    {
        await using var connection = await database.OpenContentAsync(cancellationToken);
        return await connection.ReadAllAsync(
            Query.AvailableSearchWritingSystems, [],
            reader => new WritingSystem(reader.GetString(0), reader.GetString(1)),
            cancellationToken);
    }

    /// <summary>
    /// Both base queries must return id, stable key, text, writing system code and writing system
    /// name in this column order.
    /// </summary>
    private static (long Id, string StableKey, string Text, WritingSystem WritingSystem) ReadGrapheme(SqliteDataReader reader) =>
        (reader.GetInt64(0), reader.GetString(1), reader.GetString(2), new WritingSystem(reader.GetString(3), reader.GetString(4)));

    /// <summary>
    /// Runs every detail query for one character on the caller's open connection and assembles the
    /// result. Meanings and reading presentations are passed the same learner language code under
    /// different parameter names.
    /// </summary>
    private async Task<GraphemeDetails> LoadDetailsAsync(
        SqliteConnection connection,
        (long Id, string StableKey, string Text, WritingSystem WritingSystem) grapheme,
        CancellationToken cancellationToken)
    {
        var language = appConfig.LearnerLanguageCode;
        var meanings = await connection.ReadAllAsync(
            Query.GraphemeMeanings, [("@graphemeId", grapheme.Id), ("@LearnerLanguageCode", language)],
            reader => reader.GetString(0), cancellationToken);
        // Columns 0 to 2 describe the reading type, 3 to 7 the reading, and 8 to 11 the type's
        // presentation. A null in column 8 means the type has no presentation row, so that row's
        // Presentation is null and OfType below drops it.
        var readingRows = await connection.ReadAllAsync(
            Query.GraphemeReadings, [("@graphemeId", grapheme.Id), ("@displayLanguageCode", language)],
            reader => (
                Reading: new GraphemeReading(
                    reader.GetInt64(3), reader.GetString(4), new WritingSystem(reader.GetString(5), reader.GetString(6)),
                    reader.GetInt64(0), new ReadingType(reader.GetString(1), reader.GetString(2)), reader.GetInt32(7)),
                Presentation: reader.IsDBNull(8) ? null : new ReadingTypePresentation(
                    reader.GetInt64(0), language, reader.GetString(8), reader.GetInt32(9), reader.GetBoolean(10), reader.GetBoolean(11))),
            cancellationToken);
        // Each reading row repeats its type's presentation; one per type is kept.
        var presentations = readingRows
            .Select(row => row.Presentation)
            .OfType<ReadingTypePresentation>()
            .DistinctBy(presentation => presentation.ReadingTypeId)
            .ToArray();
        // The two lookups of the component's own character can multiply a row; the first row of
        // each sort order is kept.
        var componentRows = (await connection.ReadAllAsync(
                Query.TopLevelGraphemeComponents, [("@graphemeId", grapheme.Id)],
                reader => (
                    SortOrder: reader.GetInt32(0),
                    Position: reader.IsDBNull(1) ? null : reader.GetString(1),
                    Depth: reader.IsDBNull(2) ? (int?)null : reader.GetInt32(2),
                    IsFormalRadical: reader.GetBoolean(3),
                    Text: (reader.IsDBNull(4) ? null : reader.GetString(4))
                        ?? (reader.IsDBNull(7) ? null : reader.GetString(7))
                        ?? (reader.IsDBNull(9) ? null : reader.GetString(9))
                        ?? (reader.IsDBNull(5) ? string.Empty : reader.GetString(5)),
                    GraphemeId: reader.IsDBNull(6) ? reader.IsDBNull(8) ? (long?)null : reader.GetInt64(8) : reader.GetInt64(6)),
                cancellationToken))
            .DistinctBy(row => row.SortOrder);
        var components = new List<GraphemeComponent>();
        foreach (var row in componentRows)
        {
            // One extra query runs per component that has a character id. Its first row is the
            // meaning, and the meaning is null when the component has no id or the query returns
            // no row.
            var meaning = row.GraphemeId is null
                ? null
                : (await connection.ReadAllAsync(
                    Query.ComponentPrimaryMeaning, [("@graphemeId", row.GraphemeId), ("@LearnerLanguageCode", language)],
                    reader => reader.GetString(0), cancellationToken)).FirstOrDefault();
            components.Add(new GraphemeComponent(row.Text, meaning, row.Position, row.IsFormalRadical, row.Depth, row.SortOrder));
        }
        var assets = await connection.ReadAllAsync(
            Query.GraphemeMnemonicAssets, [("@graphemeId", grapheme.Id)],
            reader => new ContentAssetReference(reader.GetString(0), reader.GetString(1), reader.GetString(2), reader.GetInt32(3)),
            cancellationToken);
        // Readings keep the query's row order; presentations are already reduced to one per
        // reading type.
        return new GraphemeDetails(
            grapheme.StableKey, grapheme.Text, grapheme.WritingSystem, meanings,
            readingRows.Select(row => row.Reading).ToArray(), presentations, components, assets);
    }
}
