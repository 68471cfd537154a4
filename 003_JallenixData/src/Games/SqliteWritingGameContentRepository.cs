/*
 * Builds one tracing round for a grapheme by looking up its stable key in the read-only language
 * content database. A single query returns one row per stroke, ordered by stroke order, and each
 * row repeats the grapheme's key, text, prompt and pronunciation. The loop takes those shared
 * values from the first row and collects every stroke. A key that yields no rows produces no
 * round.
 */
using Jallenix.Common.Configuration;
using Jallenix.Interface.Data.Games;
using Jallenix.Interface.Database;
using Jallenix.Models.Games;
using Microsoft.Data.Sqlite;

namespace Jallenix.Data.Games;

/// <summary>
/// Loads stable grapheme stroke content from the content database.
/// </summary>
public sealed class SqliteWritingGameContentRepository : IWritingGameContentRepository
{
    private readonly IContentDatabaseService database;
    private readonly AppConfig appConfig;

    public SqliteWritingGameContentRepository(IContentDatabaseService database, AppConfig appConfig)
    {
        this.database = database;
        this.appConfig = appConfig;
    }

    public async Task<WriteItRound?> GetTraceableGraphemeAsync(string stableKey, CancellationToken cancellationToken)
    {
        // A blank or whitespace key returns null before the database is initialized or opened.
        if (string.IsNullOrWhiteSpace(stableKey)) return null;

        await database.InitializeAsync(cancellationToken);
        await using var connection = database.CreateReadOnlyLanguageContentConnection();
        await connection.OpenAsync(cancellationToken);

        await using var command = connection.CreateCommand();
        // The prompt is a meaning in the learner's language if one exists, otherwise a Latin
        // transliteration, otherwise the grapheme text. The pronunciation is the first reading,
        // otherwise the grapheme text. The inner join on Stroke means a grapheme with no strokes
        // returns no rows, so it gets the same null result as an unknown or inactive key.
        command.CommandText = """
SELECT ci.StableKey,
       g.Text,
       COALESCE((
           SELECT m.Text
           FROM ContentItemMeaning cim
           JOIN Meaning m ON m.Id=cim.MeaningId
           WHERE cim.ContentItemId=ci.Id AND m.LanguageCode=@learnerLanguageCode
           ORDER BY cim.IsPrimary DESC,cim.SortOrder
           LIMIT 1
       ),(
           SELECT tr.Text
           FROM GraphemeReading gr
           JOIN GraphemeReadingTransliteration tr ON tr.GraphemeReadingId=gr.Id
           JOIN WritingSystem ws ON ws.Id=tr.TargetWritingSystemId
           WHERE gr.GraphemeId=ci.Id AND ws.Code='latin'
           ORDER BY gr.SortOrder,tr.SortOrder
           LIMIT 1
       ),g.Text),
       COALESCE((
           SELECT gr.ReadingText
           FROM GraphemeReading gr
           WHERE gr.GraphemeId=ci.Id
           ORDER BY gr.SortOrder
           LIMIT 1
       ),g.Text),
       s.StrokeOrder,s.PathData,s.StrokeType
FROM ContentItem ci
JOIN ContentItemType cit ON cit.Id=ci.ItemTypeId AND cit.Code='grapheme'
JOIN Grapheme g ON g.ContentItemId=ci.Id
JOIN Stroke s ON s.GraphemeId=ci.Id
WHERE ci.StableKey=@stableKey AND ci.IsActive=1
ORDER BY s.StrokeOrder;
""";
        // Trimming the key lets " a " match the stored key "a".
        command.Parameters.AddWithValue("@stableKey", stableKey.Trim());
        command.Parameters.AddWithValue("@learnerLanguageCode", appConfig.LearnerLanguageCode);

        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        var strokes = new List<WriteItStroke>();
        string? key = null;
        string? text = null;
        string? prompt = null;
        string? pronunciation = null;
        while (await reader.ReadAsync(cancellationToken))
        {
            // The ??= operator keeps the values from the first row, since every later row repeats
            // them.
            key ??= reader.GetString(0);
            text ??= reader.GetString(1);
            prompt ??= reader.GetString(2);
            pronunciation ??= reader.GetString(3);
            strokes.Add(new WriteItStroke(
                reader.GetInt32(4),
                reader.GetString(5),
                reader.IsDBNull(6) ? null : reader.GetString(6)));
        }

        // The remaining header values are set from the same row as key, so when key is non-null
        // they are non-null too.
        return key is null ? null : new WriteItRound(key, text!, prompt!, pronunciation!, strokes);
    }
}
