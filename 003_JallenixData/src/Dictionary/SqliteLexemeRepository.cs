/*
 * Looks up words in the content database. Meaning searches return either one summary row per word
 * or every written form and reading of the matched words. GetWordDetailsAsync builds a full entry
 * from several queries on one connection, then asks the injected grapheme repository for the
 * primary form's characters while that connection is still open. The resolve and gloss methods
 * first remove duplicate inputs. They then bind numbered parameters (@text0, @text1, …) whose
 * count matches the SQL that the Query helpers generate for that same count, and return nothing
 * without opening a connection when the input is empty.
 */
using Jallenix.Common.Configuration;
using Jallenix.Interface.Data.Dictionary;
using Jallenix.Interface.Database;
using Jallenix.Models.Content;
using Jallenix.Models.Dictionary;
using Jallenix.Models.Writing;
using Jallenix.Queries;

namespace Jallenix.Data.Dictionary;

/// <summary>
/// Reads words from the content database: found by their learner-language meanings, shown with
/// their learner-language glosses, and resolved from written forms or readings.
/// </summary>
public sealed class SqliteLexemeRepository(
    IContentDatabaseService database,
    AppConfig appConfig,
    IGraphemeRepository graphemes)
    : ILexemeRepository
{
    /// <summary>
    /// One summary row per word, best match first, at most limit.
    /// </summary>
    public async Task<IReadOnlyList<LexemeSearchResult>> SearchByMeaningAsync(
        string searchText,
        int limit,
        CancellationToken cancellationToken)
    {
        await using var connection = await database.OpenContentAsync(cancellationToken);
        // The limit is bound as a parameter next to the shared meaning-search parameters.
        return await connection.ReadAllAsync(
            Query.MeaningSearch,
            [.. SqliteContentQueries.MeaningSearchParameters(searchText, appConfig.LearnerLanguageCode), ("@limit", limit)],
            reader => new LexemeSearchResult(
                reader.GetString(0), reader.GetString(1), reader.GetString(2), reader.ReadList(3), reader.GetInt32(4), reader.GetBoolean(5)),
            cancellationToken);
    }

    /// <summary>
    /// Every written form and reading of each word whose meaning matched; a null writing system
    /// code means all.
    /// </summary>
    public async Task<IReadOnlyList<LexemeMeaningSearchResult>> SearchRepresentationsByMeaningAsync(
        string searchText,
        string? writingSystemCode,
        CancellationToken cancellationToken)
    {
        await using var connection = await database.OpenContentAsync(cancellationToken);
        return await connection.ReadAllAsync(
            Query.LexemeRepresentationMeaningSearch,
            [.. SqliteContentQueries.MeaningSearchParameters(searchText, appConfig.LearnerLanguageCode), ("@writingSystemCode", writingSystemCode)],
            reader => new LexemeMeaningSearchResult(
                reader.GetString(0), reader.IsDBNull(1) ? null : reader.GetInt64(1), reader.GetString(2),
                new WritingSystem(reader.GetString(3), reader.GetString(4)), reader.ReadList(5), reader.ReadList(10),
                reader.GetInt32(7), reader.GetBoolean(6), reader.GetInt32(8)),
            cancellationToken);
    }

    /// <summary>
    /// Null for an unknown key. A word with no learner-language glosses shows its search meanings
    /// as one sense.
    /// </summary>
    public async Task<WordDetails?> GetWordDetailsAsync(
        string stableKey,
        CancellationToken cancellationToken)
    {
        var language = appConfig.LearnerLanguageCode;
        await using var connection = await database.OpenContentAsync(cancellationToken);
        var headers = await connection.ReadAllAsync(
            Query.WordDetailsHeader, [("@stableKey", stableKey)],
            reader => (LexemeId: reader.GetInt64(0), FormId: reader.IsDBNull(1) ? (long?)null : reader.GetInt64(1),
                PrimaryForm: reader.GetString(2), PrimaryReading: reader.GetString(3)),
            cancellationToken);
        // An unknown key gives no header row; if there are several, only the first is used.
        if (headers.Count == 0) return null;
        var header = headers[0];
        (string, object?)[] lexeme = [("@lexemeId", header.LexemeId)];
        var forms = await connection.ReadAllAsync(Query.AlternateFormsForLexeme, lexeme, reader => reader.GetString(0), cancellationToken);
        var readings = await connection.ReadAllAsync(Query.AlternateReadingsForLexeme, lexeme, reader => reader.GetString(0), cancellationToken);
        var senses = await connection.ReadAllAsync(Query.SensesForLexeme, lexeme, reader => (Id: reader.GetInt64(0), SortOrder: reader.GetInt32(1)), cancellationToken);
        // The gloss query has one parameter per sense id, and SenseGlossParameterName(i) must
        // produce the names that SenseGlosses(count) expects. For example, three senses bind names
        // for indexes 0, 1 and 2 plus the language code. With no senses the query is skipped.
        List<(long SenseId, string Text)> glossRows = senses.Count == 0
            ? []
            : await connection.ReadAllAsync(
                Query.SenseGlosses(senses.Count),
                [.. senses.Select((sense, index) => (Query.SenseGlossParameterName(index), (object?)sense.Id)), ("@LearnerLanguageCode", language)],
                reader => (reader.GetInt64(0), reader.GetString(1)),
                cancellationToken);
        // A lookup returns an empty sequence for a missing key, so a sense with no gloss or part
        // of speech gets an empty array.
        var glosses = glossRows.ToLookup(row => row.SenseId, row => row.Text);
        var partsOfSpeech = (await connection.ReadAllAsync(
                Query.PartsOfSpeechForLexemeSenses, lexeme,
                reader => (SenseId: reader.GetInt64(0), Name: reader.GetString(1)), cancellationToken))
            .ToLookup(row => row.SenseId, row => row.Name);
        IReadOnlyList<WordSenseDetails> senseDetails = senses
            .Select(sense => new WordSenseDetails(sense.Id, sense.SortOrder, partsOfSpeech[sense.Id].ToArray(), glosses[sense.Id].ToArray()))
            .ToArray();
        // The fallback runs only when no sense has any gloss. If it also finds nothing, the senses
        // are kept with empty gloss lists.
        if (glossRows.Count == 0)
        {
            // The synthetic sense id 0 matches no stored sense.
            var meanings = await connection.ReadAllAsync(
                Query.LexemeMeaningsFallback,
                [("@fallbackSenseId", 0L), ("@lexemeId", header.LexemeId), ("@LearnerLanguageCode", language)],
                reader => reader.GetString(1), cancellationToken);
            if (meanings.Count > 0) senseDetails = [new WordSenseDetails(0, 0, [], meanings)];
        }
        // Alternates leave out any text equal to the primary form or reading under ordinal string
        // comparison. The character list is empty when the header has no form id.
        return new WordDetails(
            stableKey, header.PrimaryForm, header.PrimaryReading,
            forms.Where(form => form != header.PrimaryForm).ToArray(),
            readings.Where(reading => reading != header.PrimaryReading).ToArray(),
            senseDetails,
            header.FormId is null ? [] : await graphemes.GetGraphemeDetailsForFormAsync(header.FormId.Value, cancellationToken));
    }

    /// <summary>
    /// Maps each text that is a written form or reading of a word to that word's key.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, string>> ResolveStableKeysAsync(
        IReadOnlyCollection<string> representations,
        CancellationToken cancellationToken)
    {
        // Duplicates are removed ordinally. Each remaining text binds as @text0, @text1 and so on.
        var texts = representations.Distinct(StringComparer.Ordinal).ToArray();
        if (texts.Length == 0) return new Dictionary<string, string>();
        await using var connection = await database.OpenContentAsync(cancellationToken);
        // A text with no matching row is absent from the map. ToDictionary throws if the query
        // returns the same text twice.
        return (await connection.ReadAllAsync(
                Query.LexemeStableKeysForRepresentations(texts.Length),
                texts.Select((text, index) => ($"@text{index}", (object?)text)),
                reader => (Text: reader.GetString(0), StableKey: reader.GetString(1)), cancellationToken))
            .ToDictionary(row => row.Text, row => row.StableKey);
    }

    /// <summary>
    /// Like the plain overload, preferring for each text a word whose part of speech fits the
    /// token's category.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, string>> ResolveStableKeysAsync(
        IReadOnlyCollection<LexemeResolutionRequest> requests,
        CancellationToken cancellationToken)
    {
        // Distinct uses the request type's own equality. Each request binds two parameters: for
        // two requests, @text0, @category0, @text1 and @category1. The category is bound as its
        // string form.
        var distinct = requests.Distinct().ToArray();
        if (distinct.Length == 0) return new Dictionary<string, string>();
        await using var connection = await database.OpenContentAsync(cancellationToken);
        return (await connection.ReadAllAsync(
                Query.LexemeStableKeysForContextualRepresentations(distinct.Length),
                distinct.SelectMany((request, index) => new (string, object?)[]
                    { ($"@text{index}", request.Representation), ($"@category{index}", request.Category.ToString()) }),
                reader => (Text: reader.GetString(0), StableKey: reader.GetString(1)), cancellationToken))
            .ToDictionary(row => row.Text, row => row.StableKey);
    }

    /// <summary>
    /// Each known word's learner-language glosses, by sense and then gloss order.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, IReadOnlyList<string>>> GetGlossesAsync(
        IReadOnlyCollection<string> stableKeys,
        CancellationToken cancellationToken)
    {
        // Keys are deduplicated ordinally. GroupBy keeps each key's rows in query order, so the
        // glosses keep the query's order.
        var keys = stableKeys.Distinct(StringComparer.Ordinal).ToArray();
        if (keys.Length == 0) return new Dictionary<string, IReadOnlyList<string>>();
        await using var connection = await database.OpenContentAsync(cancellationToken);
        return (await connection.ReadAllAsync(
                Query.LexemeGlossesForStableKeys(keys.Length),
                [.. keys.Select((key, index) => ($"@key{index}", (object?)key)), ("@languageCode", appConfig.LearnerLanguageCode)],
                reader => (StableKey: reader.GetString(0), Gloss: reader.GetString(1)), cancellationToken))
            .GroupBy(row => row.StableKey)
            .ToDictionary(group => group.Key, group => (IReadOnlyList<string>)group.Select(row => row.Gloss).ToArray());
    }
}
