/*
 * Holds the SQL text the program runs against SQLite databases, as string constants plus a few
 * builders for statements whose parameter lists vary in length. The first group reads a content
 * database: graphemes, lexemes, meanings, readings, components, meaning searches, game items,
 * distractors and stroke data. The second group creates and changes a learner database:
 * migrations, profiles, progress, confusions, quests, user phrases and examples. The nested
 * Marketplace class queries a quest catalog and names its parameters with $ instead of @. Prefix
 * and Suffix pairs, and the builder methods, expect the caller to splice in or bind numbered
 * parameters matching the count it used.
 */
using System;
using System.Linq;

namespace Jallenix.Queries;

/// <summary>
/// Stateless holder: every member is either a constant or a static method that returns a new
/// string, so nothing is shared between calls.
/// </summary>
public static class Query
{
    /// <summary>
    /// Returns at most one Value. The CASE sorts a ContentVersion row to 0 and a CreatedUtc row to
    /// 1, so ContentVersion wins when both exist and CreatedUtc is the fallback. If neither key is
    /// present the query returns no rows.
    /// </summary>
    public const string ContentDatabaseVersion = """
SELECT Value
FROM DatabaseMetadata
WHERE Key IN ('ContentVersion', 'CreatedUtc')
ORDER BY CASE Key
    WHEN 'ContentVersion' THEN 0
    ELSE 1
END
LIMIT 1;
""";

    public const string TableExists = """
SELECT 1 FROM sqlite_master WHERE type = 'table' AND name = @tableName LIMIT 1;
""";

    /// <summary>
    /// The inner joins mean a stable key whose content item has no Grapheme row, or whose writing
    /// system row is missing, returns nothing. The five columns are item id, key, text, writing
    /// system code and writing system name.
    /// </summary>
    public const string GraphemeByStableKey = """
SELECT g.ContentItemId, ci.StableKey, g.Text, ws.Code, ws.Name
FROM Grapheme g
JOIN ContentItem ci ON ci.Id = g.ContentItemId
JOIN WritingSystem ws ON ws.Id = g.WritingSystemId
WHERE ci.StableKey = @stableKey
LIMIT 1;
""";

    /// <summary>
    /// Returns the same five columns in the same order as GraphemeByStableKey, so one row reader
    /// can serve both. Only graphemes whose writing system code is 'kanji' are kept; other
    /// characters linked to the form are skipped. The remaining graphemes come back in their
    /// Position order within the form.
    /// </summary>
    public const string GraphemesForForm = """
SELECT g.ContentItemId, ci.StableKey, g.Text, ws.Code, ws.Name
FROM LexemeFormGrapheme lfg
JOIN Grapheme g ON g.ContentItemId = lfg.GraphemeId
JOIN ContentItem ci ON ci.Id = g.ContentItemId
JOIN WritingSystem ws ON ws.Id = g.WritingSystemId
WHERE lfg.LexemeFormId = @lexemeFormId
  AND ws.Code = 'kanji'
ORDER BY lfg.Position ASC;
""";

    /// <summary>
    /// Only links whose asset role code is 'mnemonicimage' are returned. Links that share a
    /// SortOrder are ordered by asset Id, which keeps the result order the same from run to run.
    /// </summary>
    public const string GraphemeMnemonicAssets = "SELECT a.RelativePath,a.MimeType,ar.Code,cia.SortOrder\n" +
"FROM ContentItemAsset cia\n" +
"JOIN Asset a ON a.Id=cia.AssetId\n" +
"JOIN AssetRole ar ON ar.Id=cia.AssetRoleId\n" +
"WHERE cia.ContentItemId=@graphemeId AND ar.Code='mnemonicimage'\n" +
"ORDER BY cia.SortOrder,a.Id;";

    /// <summary>
    /// Returns the bare meaning texts of one content item in the learner's language, in the link's
    /// SortOrder. An item with no meanings in that language yields no rows.
    /// </summary>
    public const string GraphemeMeanings = """
SELECT m.Text
FROM ContentItemMeaning cim
JOIN Meaning m ON m.Id = cim.MeaningId
WHERE cim.ContentItemId = @graphemeId
  AND m.LanguageCode = @LearnerLanguageCode
ORDER BY cim.SortOrder ASC;
""";

    public const string GraphemeReadings = """
SELECT rt.Id,
       rt.Code,
       rt.Name,
       gr.Id,
       gr.ReadingText,
       ws.Code,
       ws.Name,
       gr.SortOrder,
       rtp.Label,
       rtp.SortOrder,
       rtp.IsCollapsible,
       rtp.IsInitiallyExpanded
FROM GraphemeReading gr
JOIN ReadingType rt ON rt.Id = gr.ReadingTypeId
JOIN WritingSystem ws ON ws.Id = gr.WritingSystemId
LEFT JOIN ReadingTypePresentation rtp
  ON rtp.ReadingTypeId = rt.Id
 AND rtp.LanguageCode = @displayLanguageCode
WHERE gr.GraphemeId = @graphemeId
ORDER BY CASE WHEN rtp.SortOrder IS NULL THEN 1 ELSE 0 END,
         rtp.SortOrder ASC,
         rt.Name ASC,
         rt.Code ASC,
         gr.SortOrder ASC;
""";

    /// <summary>
    /// ParentLinkId IS NULL keeps only direct components of the grapheme, not nested ones. Each
    /// component is matched to a grapheme in two independent ways, by Unicode sequence and by
    /// display text. Either pair of columns is null when that match finds nothing, so the reader
    /// chooses between them.
    /// </summary>
    public const string TopLevelGraphemeComponents = """
SELECT
    gc.SortOrder,
    gc.Position,
    gc.Depth,
    gc.IsFormalRadical,
    c.DisplayText,
    c.UnicodeSequence,
    gFromUnicode.ContentItemId,
    gFromUnicode.Text,
    gFromText.ContentItemId,
    gFromText.Text
FROM GraphemeComponent gc
JOIN Component c ON c.ContentItemId = gc.ComponentId
LEFT JOIN Grapheme gFromUnicode ON gFromUnicode.UnicodeSequence = c.UnicodeSequence
LEFT JOIN Grapheme gFromText ON gFromText.Text = c.DisplayText
WHERE gc.GraphemeId = @graphemeId
  AND gc.ParentLinkId IS NULL
ORDER BY gc.SortOrder ASC;
""";

    public const string ComponentPrimaryMeaning = """
SELECT m.Text
FROM ContentItemMeaning cim
JOIN Meaning m ON m.Id = cim.MeaningId
WHERE cim.ContentItemId = @graphemeId
  AND m.LanguageCode = @LearnerLanguageCode
ORDER BY cim.IsPrimary DESC, cim.SortOrder ASC
LIMIT 1;
""";

    public const string LexemeRepresentationMeaningSearch = """
WITH MatchingMeanings AS (
    SELECT cim.ContentItemId, cim.SortOrder AS MeaningSortOrder, m.Text AS MeaningText,
           CASE WHEN m.Text = @search COLLATE NOCASE THEN 0
                WHEN m.Text LIKE @startsWith COLLATE NOCASE THEN 1 ELSE 2 END AS MatchRank
    FROM Meaning m
    JOIN ContentItemMeaning cim ON cim.MeaningId = m.Id
    JOIN Lexeme l ON l.ContentItemId = cim.ContentItemId
    WHERE m.LanguageCode = @LearnerLanguageCode
      AND (m.Text = @search COLLATE NOCASE
        OR m.Text LIKE @startsWith COLLATE NOCASE
        OR m.Text LIKE @contains COLLATE NOCASE)
),
MatchedLexemes AS (
    SELECT ContentItemId, MIN(MatchRank) AS MatchRank
    FROM MatchingMeanings GROUP BY ContentItemId
),
Glosses AS (
    SELECT mm.ContentItemId, group_concat(mm.MeaningText, char(31)) AS Meanings
    FROM MatchingMeanings mm
    JOIN MatchedLexemes ml ON ml.ContentItemId=mm.ContentItemId AND ml.MatchRank=mm.MatchRank
    GROUP BY mm.ContentItemId
),
Representations AS (
    SELECT lf.LexemeId, lf.Id AS LexemeFormId, lf.Text, lf.PrimaryWritingSystemId,
           lf.IsCommon, lf.SortOrder, 0 AS RepresentationKind
    FROM LexemeForm lf JOIN MatchedLexemes ml ON ml.ContentItemId=lf.LexemeId
    UNION ALL
    SELECT lr.LexemeId, NULL, lr.ReadingText, lr.PrimaryWritingSystemId,
           lr.IsCommon, lr.SortOrder, 1
    FROM LexemeReading lr JOIN MatchedLexemes ml ON ml.ContentItemId=lr.LexemeId
)
SELECT ci.StableKey, r.LexemeFormId, r.Text, ws.Code, ws.Name, g.Meanings,
       r.IsCommon, ml.MatchRank, (r.SortOrder * 2 + r.RepresentationKind), r.RepresentationKind,
       COALESCE((SELECT group_concat(gci.StableKey, char(31))
                 FROM LexemeFormGrapheme lfg
                 JOIN ContentItem gci ON gci.Id=lfg.GraphemeId
                 WHERE lfg.LexemeFormId=r.LexemeFormId), '') AS LinkedGraphemeKeys
FROM Representations r
JOIN MatchedLexemes ml ON ml.ContentItemId=r.LexemeId
JOIN ContentItem ci ON ci.Id=r.LexemeId
JOIN WritingSystem ws ON ws.Id=r.PrimaryWritingSystemId
JOIN Glosses g ON g.ContentItemId=r.LexemeId
WHERE @writingSystemCode IS NULL OR ws.Code=@writingSystemCode COLLATE NOCASE
ORDER BY ml.MatchRank, r.IsCommon DESC, r.SortOrder, r.RepresentationKind, r.Text COLLATE NOCASE, ci.StableKey;
""";

    public const string GraphemeReferenceMeaningSearch = """
WITH Matches AS (
    SELECT g.ContentItemId, ci.StableKey, g.Text, ws.Code, ws.Name,
           m.Text AS MeaningText, cim.SortOrder,
           CASE WHEN m.Text = @search COLLATE NOCASE THEN 0
                WHEN m.Text LIKE @startsWith COLLATE NOCASE THEN 1 ELSE 2 END AS MatchRank,
           COALESCE(g.SortOrder, 2147483647) AS GraphemeSortOrder
    FROM Meaning m
    JOIN ContentItemMeaning cim ON cim.MeaningId=m.Id
    JOIN Grapheme g ON g.ContentItemId=cim.ContentItemId
    JOIN ContentItem ci ON ci.Id=g.ContentItemId
    JOIN WritingSystem ws ON ws.Id=g.WritingSystemId
    WHERE m.LanguageCode=@LearnerLanguageCode
      AND (@writingSystemCode IS NULL OR ws.Code=@writingSystemCode COLLATE NOCASE)
      AND (m.Text=@search COLLATE NOCASE OR m.Text LIKE @startsWith COLLATE NOCASE OR m.Text LIKE @contains COLLATE NOCASE)
), Best AS (
    SELECT ContentItemId, MIN(MatchRank) MatchRank FROM Matches GROUP BY ContentItemId
)
SELECT m.StableKey, m.Text, m.Code, m.Name, group_concat(m.MeaningText, char(31)),
       b.MatchRank, MIN(m.GraphemeSortOrder)
FROM Matches m JOIN Best b ON b.ContentItemId=m.ContentItemId AND b.MatchRank=m.MatchRank
GROUP BY m.ContentItemId
ORDER BY b.MatchRank, MIN(m.GraphemeSortOrder), m.Text COLLATE NOCASE, m.StableKey;
""";

    /// <summary>
    /// Lists each writing system that at least one of the searches above can return: one used by a
    /// lexeme form, by a lexeme reading, or by a grapheme that has a meaning link. Systems with
    /// none of these are omitted.
    /// </summary>
    public const string AvailableSearchWritingSystems = """
SELECT DISTINCT ws.Code, ws.Name
FROM WritingSystem ws
WHERE EXISTS (SELECT 1 FROM LexemeForm lf WHERE lf.PrimaryWritingSystemId=ws.Id)
   OR EXISTS (SELECT 1 FROM LexemeReading lr WHERE lr.PrimaryWritingSystemId=ws.Id)
   OR EXISTS (SELECT 1 FROM Grapheme g JOIN ContentItemMeaning cim ON cim.ContentItemId=g.ContentItemId WHERE g.WritingSystemId=ws.Id)
ORDER BY ws.Name COLLATE NOCASE, ws.Code;
""";

    public const string MeaningSearch = """
WITH MatchingMeanings AS (
    SELECT
        cim.ContentItemId,
        cim.SortOrder AS MeaningSortOrder,
        m.Text AS MeaningText,
        CASE
            WHEN m.Text = @search COLLATE NOCASE THEN 0
            WHEN m.Text LIKE @startsWith COLLATE NOCASE THEN 1
            ELSE 2
        END AS MatchRank
    FROM Meaning m
    JOIN ContentItemMeaning cim ON cim.MeaningId = m.Id
    JOIN Lexeme l ON l.ContentItemId = cim.ContentItemId
    WHERE m.LanguageCode = @LearnerLanguageCode
      AND (
        m.Text = @search COLLATE NOCASE
        OR m.Text LIKE @startsWith COLLATE NOCASE
        OR m.Text LIKE @contains COLLATE NOCASE
      )
),
MatchedLexemes AS (
    SELECT
        ContentItemId,
        MIN(MatchRank) AS MatchRank,
        MIN(MeaningSortOrder) AS MinMeaningSortOrder
    FROM MatchingMeanings
    GROUP BY ContentItemId
    ORDER BY MatchRank ASC, MinMeaningSortOrder ASC
    LIMIT @limit
),
RankedForms AS (
    SELECT
        lf.LexemeId,
        lf.Text,
        lf.IsCommon,
        ROW_NUMBER() OVER (
            PARTITION BY lf.LexemeId
            ORDER BY lf.IsPrimary DESC, lf.IsCommon DESC, lf.SortOrder ASC
        ) AS RowNumber
    FROM LexemeForm lf
    JOIN MatchedLexemes ml ON ml.ContentItemId = lf.LexemeId
),
RankedReadings AS (
    SELECT
        lr.LexemeId,
        lr.ReadingText,
        lr.IsCommon,
        ROW_NUMBER() OVER (
            PARTITION BY lr.LexemeId
            ORDER BY lr.IsPrimary DESC, lr.IsCommon DESC, lr.SortOrder ASC
        ) AS RowNumber
    FROM LexemeReading lr
    JOIN MatchedLexemes ml ON ml.ContentItemId = lr.LexemeId
),
RankedGlosses AS (
    SELECT
        mm.ContentItemId,
        mm.MeaningText AS GlossText,
        mm.MatchRank,
        MIN(
            mm.MatchRank
        ) OVER (PARTITION BY mm.ContentItemId) AS BestMatchRank,
        ROW_NUMBER() OVER (
            PARTITION BY mm.ContentItemId
            ORDER BY
                mm.MatchRank ASC,
                mm.MeaningSortOrder ASC,
                mm.MeaningText COLLATE NOCASE ASC
        ) AS RowNumber
    FROM MatchingMeanings mm
    JOIN MatchedLexemes ml ON ml.ContentItemId = mm.ContentItemId
),
GlossAggregate AS (
    SELECT
        ContentItemId,
        group_concat(GlossText, char(31)) AS Glosses
    FROM RankedGlosses
    WHERE MatchRank = BestMatchRank
      AND RowNumber <= 3
    GROUP BY ContentItemId
)
SELECT
    ci.StableKey,
    COALESCE(rf.Text, '') AS PrimaryForm,
    COALESCE(rr.ReadingText, '') AS PrimaryReading,
    COALESCE(ga.Glosses, '') AS Glosses,
    ml.MatchRank,
    CASE
        WHEN COALESCE(rf.IsCommon, 0) = 1
             OR COALESCE(rr.IsCommon, 0) = 1
        THEN 1 ELSE 0
    END AS IsCommon
FROM MatchedLexemes ml
JOIN ContentItem ci ON ci.Id = ml.ContentItemId
LEFT JOIN RankedForms rf ON rf.LexemeId = ml.ContentItemId AND rf.RowNumber = 1
LEFT JOIN RankedReadings rr ON rr.LexemeId = ml.ContentItemId AND rr.RowNumber = 1
LEFT JOIN GlossAggregate ga ON ga.ContentItemId = ml.ContentItemId
ORDER BY
    ml.MatchRank ASC,
    IsCommon DESC,
    PrimaryForm COLLATE NOCASE ASC,
    ci.StableKey ASC;
""";

    /// <summary>
    /// The stable key must belong to a lexeme, because of the inner join to Lexeme; other content
    /// items return no row. For both form and reading, the COALESCE prefers the row flagged
    /// IsPrimary and otherwise falls back to the top row by primary, common and SortOrder. A lexeme
    /// with no forms gets SelectedFormId null and PrimaryForm ''. LIMIT 1 keeps a single row even
    /// when the joins produce several.
    /// </summary>
    public const string WordDetailsHeader = """
SELECT
    l.ContentItemId,
    COALESCE(primaryForm.Id, fallbackForm.Id) AS SelectedFormId,
    COALESCE(primaryForm.Text, fallbackForm.Text, '') AS PrimaryForm,
    COALESCE(primaryReading.ReadingText, fallbackReading.ReadingText, '') AS PrimaryReading
FROM ContentItem ci
JOIN Lexeme l ON l.ContentItemId = ci.Id
LEFT JOIN LexemeForm primaryForm ON primaryForm.LexemeId = l.ContentItemId AND primaryForm.IsPrimary = 1
LEFT JOIN LexemeForm fallbackForm ON fallbackForm.Id = (
    SELECT lf.Id
    FROM LexemeForm lf
    WHERE lf.LexemeId = l.ContentItemId
    ORDER BY lf.IsPrimary DESC, lf.IsCommon DESC, lf.SortOrder ASC
    LIMIT 1
)
LEFT JOIN LexemeReading primaryReading ON primaryReading.LexemeId = l.ContentItemId AND primaryReading.IsPrimary = 1
LEFT JOIN LexemeReading fallbackReading ON fallbackReading.Id = (
    SELECT lr.Id
    FROM LexemeReading lr
    WHERE lr.LexemeId = l.ContentItemId
    ORDER BY lr.IsPrimary DESC, lr.IsCommon DESC, lr.SortOrder ASC
    LIMIT 1
)
WHERE ci.StableKey = @stableKey
LIMIT 1;
""";

    /// <summary>
    /// Uses the same ordering as the header's fallback form, so the first row is the form the
    /// header would pick when no form is flagged primary. The list includes that form itself.
    /// </summary>
    public const string AlternateFormsForLexeme = """
SELECT Text
FROM LexemeForm
WHERE LexemeId = @lexemeId
ORDER BY IsPrimary DESC, IsCommon DESC, SortOrder ASC;
""";

    /// <summary>
    /// Mirrors AlternateFormsForLexeme for readings, with the same primary, common and SortOrder
    /// ordering.
    /// </summary>
    public const string AlternateReadingsForLexeme = """
SELECT ReadingText
FROM LexemeReading
WHERE LexemeId = @lexemeId
ORDER BY IsPrimary DESC, IsCommon DESC, SortOrder ASC;
""";

    public const string SensesForLexeme = """
SELECT Id, SortOrder
FROM Sense
WHERE LexemeId = @lexemeId
ORDER BY SortOrder ASC;
""";

    public const string LexemeMeaningsFallback = """
SELECT @fallbackSenseId AS SenseId, m.Text AS GlossText
FROM ContentItemMeaning cim
JOIN Meaning m ON m.Id = cim.MeaningId
WHERE cim.ContentItemId = @lexemeId
  AND m.LanguageCode = @LearnerLanguageCode
ORDER BY cim.SortOrder ASC;
""";

    /// <summary>
    /// Emits one row per sense and part-of-speech pair, using the part of speech's Name or its Code
    /// when Name is null. Rows follow sense SortOrder, so all of a sense's parts of speech are
    /// adjacent.
    /// </summary>
    public const string PartsOfSpeechForLexemeSenses = """
SELECT sp.SenseId, COALESCE(pos.Name, pos.Code)
FROM Sense s
JOIN SensePartOfSpeech sp ON sp.SenseId = s.Id
JOIN PartOfSpeech pos ON pos.Id = sp.PartOfSpeechId
WHERE s.LexemeId = @lexemeId
ORDER BY s.SortOrder ASC, pos.Name ASC;
""";

    public static string LexemeGlossesForStableKeys(int parameterCount)
    {
        if (parameterCount <= 0) throw new ArgumentOutOfRangeException(nameof(parameterCount));
        var names=string.Join(',',Enumerable.Range(0,parameterCount).Select(index=>$"@key{index}"));
        return "SELECT ci.StableKey,sg.GlossText\n" +
"FROM ContentItem ci\n" +
"JOIN Sense s ON s.LexemeId=ci.Id\n" +
"JOIN SenseGloss sg ON sg.SenseId=s.Id\n" +
$"WHERE ci.StableKey IN ({names}) AND sg.LanguageCode=@languageCode\n" +
"ORDER BY ci.StableKey,s.SortOrder,sg.SortOrder;";
    }

    public static string LexemeStableKeysForRepresentations(int parameterCount)
    {
        if (parameterCount <= 0) throw new ArgumentOutOfRangeException(nameof(parameterCount));
        var names=string.Join(',',Enumerable.Range(0,parameterCount).Select(index=>$"@text{index}"));
        return $"""
WITH Matches AS (
    SELECT lf.Text, ci.StableKey, lf.IsPrimary, lf.IsCommon, lf.SortOrder, 0 AS Kind
    FROM LexemeForm lf JOIN ContentItem ci ON ci.Id=lf.LexemeId
    WHERE lf.Text IN ({names})
    UNION ALL
    SELECT lr.ReadingText, ci.StableKey, lr.IsPrimary, lr.IsCommon, lr.SortOrder, 1 AS Kind
    FROM LexemeReading lr JOIN ContentItem ci ON ci.Id=lr.LexemeId
    WHERE lr.ReadingText IN ({names})
), Ranked AS (
    SELECT Text,StableKey,ROW_NUMBER() OVER(
        PARTITION BY Text ORDER BY IsPrimary DESC,IsCommon DESC,Kind,SortOrder,StableKey) AS RowNumber
    FROM Matches
)
SELECT Text,StableKey FROM Ranked WHERE RowNumber=1;
""";
    }

    public static string LexemeStableKeysForContextualRepresentations(int parameterCount)
    {
        if (parameterCount <= 0) throw new ArgumentOutOfRangeException(nameof(parameterCount));
        var rows=string.Join(',',Enumerable.Range(0,parameterCount).Select(index=>$"(@text{index},@category{index})"));
        // The first sort key is 0 when a sense of the lexeme has a matching part-of-speech code:
        // 'v%' or 'aux-v' for Verb, 'n%', 'adj%' and 'adv%' for Noun, Adjective and Adverb, and
        // 'conj' for Conjunction. 'Unknown' and 'Other' always score 0; anything else scores 1.
        // After commonness and Kind, lexemes with a 'suf' sense sort after the others for the five
        // named categories. Partitioning is by Text alone, so one text given twice with different
        // categories yields a single row.
        return $$"""
WITH Input(Text,Category) AS (VALUES {{rows}}), Matches AS (
    SELECT i.Text,i.Category,lf.LexemeId,ci.StableKey,lf.IsPrimary,lf.IsCommon,lf.SortOrder,0 AS Kind
    FROM Input i JOIN LexemeForm lf ON lf.Text=i.Text JOIN ContentItem ci ON ci.Id=lf.LexemeId
    UNION ALL
    SELECT i.Text,i.Category,lr.LexemeId,ci.StableKey,lr.IsPrimary,lr.IsCommon,lr.SortOrder,1 AS Kind
    FROM Input i JOIN LexemeReading lr ON lr.ReadingText=i.Text JOIN ContentItem ci ON ci.Id=lr.LexemeId
), Ranked AS (
    SELECT Text,StableKey,ROW_NUMBER() OVER(PARTITION BY Text ORDER BY
        CASE
          WHEN Category='Verb' AND EXISTS (
            SELECT 1 FROM Sense s JOIN SensePartOfSpeech sp ON sp.SenseId=s.Id
            JOIN PartOfSpeech p ON p.Id=sp.PartOfSpeechId
            WHERE s.LexemeId=Matches.LexemeId AND (p.Code LIKE 'v%' OR p.Code='aux-v')) THEN 0
          WHEN Category='Noun' AND EXISTS (
            SELECT 1 FROM Sense s JOIN SensePartOfSpeech sp ON sp.SenseId=s.Id
            JOIN PartOfSpeech p ON p.Id=sp.PartOfSpeechId
            WHERE s.LexemeId=Matches.LexemeId AND p.Code LIKE 'n%') THEN 0
          WHEN Category='Adjective' AND EXISTS (
            SELECT 1 FROM Sense s JOIN SensePartOfSpeech sp ON sp.SenseId=s.Id
            JOIN PartOfSpeech p ON p.Id=sp.PartOfSpeechId
            WHERE s.LexemeId=Matches.LexemeId AND p.Code LIKE 'adj%') THEN 0
          WHEN Category='Adverb' AND EXISTS (
            SELECT 1 FROM Sense s JOIN SensePartOfSpeech sp ON sp.SenseId=s.Id
            JOIN PartOfSpeech p ON p.Id=sp.PartOfSpeechId
            WHERE s.LexemeId=Matches.LexemeId AND p.Code LIKE 'adv%') THEN 0
          WHEN Category='Conjunction' AND EXISTS (
            SELECT 1 FROM Sense s JOIN SensePartOfSpeech sp ON sp.SenseId=s.Id
            JOIN PartOfSpeech p ON p.Id=sp.PartOfSpeechId
            WHERE s.LexemeId=Matches.LexemeId AND p.Code='conj') THEN 0
          WHEN Category IN ('Unknown','Other') THEN 0 ELSE 1
        END,
        IsCommon DESC,
        Kind,
        CASE WHEN Category IN ('Verb','Noun','Adjective','Adverb','Conjunction') AND EXISTS (
          SELECT 1 FROM Sense s JOIN SensePartOfSpeech sp ON sp.SenseId=s.Id
          JOIN PartOfSpeech p ON p.Id=sp.PartOfSpeechId
          WHERE s.LexemeId=Matches.LexemeId AND p.Code='suf'
        ) THEN 1 ELSE 0 END,
        IsPrimary DESC,SortOrder,StableKey) AS RowNumber
    FROM Matches
)
SELECT Text,StableKey FROM Ranked WHERE RowNumber=1;
""";
    }
    /// <summary>
    /// Parameter names come from SenseGlossParameterName, so the caller must bind values under
    /// those same names and count. A count of 0 or less throws. Rows are sorted by sense and then
    /// gloss SortOrder, so one sense's glosses arrive together.
    /// </summary>
    public static string SenseGlosses(int senseIdCount)
    {
        if (senseIdCount<=0) throw new ArgumentOutOfRangeException(nameof(senseIdCount),senseIdCount,"Sense ID count must be positive.");
        var names=Enumerable.Range(0,senseIdCount).Select(SenseGlossParameterName);
        return "SELECT sg.SenseId, sg.GlossText\n" +
"FROM SenseGloss sg\n" +
"WHERE sg.LanguageCode = @LearnerLanguageCode\n" +
"  AND sg.SenseId IN (" + string.Join(", ",names) + ")\n" +
"ORDER BY sg.SenseId ASC, sg.SortOrder ASC;";
    }

    public static string SenseGlossParameterName(int index)
    {
        if (index<0) throw new ArgumentOutOfRangeException(nameof(index),index,"Sense gloss parameter index cannot be negative.");
        return $"@senseId{index}";
    }

    /// <summary>
    /// Opens the requested CTE and ends inside an unclosed IN (. The caller appends its own
    /// stable-key parameter list and then GameContentItemSuffix, which closes the list. Only active
    /// content items are included.
    /// </summary>
    public const string GameContentItemPrefix = """
WITH requested AS (
    SELECT ci.Id,ci.StableKey,cit.Code AS ItemTypeCode
    FROM ContentItem ci
    JOIN ContentItemType cit ON cit.Id=ci.ItemTypeId
    WHERE ci.IsActive=1 AND ci.StableKey IN (
""";

    /// <summary>
    /// Three UNION ALL branches give graphemes, lexemes and phrases the same eight columns. For a
    /// grapheme, the prompt is its first learner-language meaning, else the first 'latin'
    /// transliteration of its first reading, else its text. For a lexeme, the prompt is its first
    /// sense gloss, else a meaning, else the chosen form. That form is ranked by primary, common,
    /// SortOrder, and a lexeme with no forms is dropped by the inner join. Pronunciation falls back
    /// to the answer text. HasLearnerLanguagePrompt tells the caller whether the prompt is a
    /// learner-language text rather than a fallback.
    /// </summary>
    public const string GameContentItemSuffix = """
    )
), hydrated AS (
SELECT ci.StableKey,
       ci.ItemTypeCode,
       ws.Code,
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
           JOIN WritingSystem tws ON tws.Id=tr.TargetWritingSystemId
           WHERE gr.GraphemeId=g.ContentItemId AND tws.Code='latin'
           ORDER BY gr.SortOrder,tr.SortOrder
           LIMIT 1
       ),g.Text) AS PromptText,
       g.Text AS AnswerText,
       COALESCE((
           SELECT gr.ReadingText FROM GraphemeReading gr
           WHERE gr.GraphemeId=g.ContentItemId
           ORDER BY gr.SortOrder LIMIT 1
       ),g.Text) AS PronunciationText,
       g.IsSmall,
       EXISTS(
           SELECT 1 FROM ContentItemMeaning cim JOIN Meaning m ON m.Id=cim.MeaningId
           WHERE cim.ContentItemId=ci.Id AND m.LanguageCode=@learnerLanguageCode
       ) AS HasLearnerLanguagePrompt
FROM requested ci
JOIN Grapheme g ON g.ContentItemId=ci.Id
JOIN WritingSystem ws ON ws.Id=g.WritingSystemId
UNION ALL
SELECT ci.StableKey,
       ci.ItemTypeCode,
       ws.Code,
       COALESCE((
           SELECT sg.GlossText
           FROM Sense s CROSS JOIN SenseGloss sg
           WHERE s.LexemeId=ci.Id AND sg.SenseId=s.Id
             AND sg.LanguageCode=@learnerLanguageCode
           ORDER BY s.SortOrder,sg.SortOrder LIMIT 1
       ),(
           SELECT m.Text FROM ContentItemMeaning cim JOIN Meaning m ON m.Id=cim.MeaningId
           WHERE cim.ContentItemId=ci.Id AND m.LanguageCode=@learnerLanguageCode
           ORDER BY cim.IsPrimary DESC,cim.SortOrder LIMIT 1
       ),lf.Text) AS PromptText,
       lf.Text AS AnswerText,
       COALESCE((
           SELECT lr.ReadingText FROM LexemeReading lr
           WHERE lr.LexemeId=ci.Id
           ORDER BY lr.IsPrimary DESC,lr.IsCommon DESC,lr.SortOrder LIMIT 1
       ),lf.Text) AS PronunciationText,
       0 AS IsSmall,
       (EXISTS(
           SELECT 1 FROM Sense s CROSS JOIN SenseGloss sg
           WHERE s.LexemeId=ci.Id AND sg.SenseId=s.Id AND sg.LanguageCode=@learnerLanguageCode
       ) OR EXISTS(
           SELECT 1 FROM ContentItemMeaning cim JOIN Meaning m ON m.Id=cim.MeaningId
           WHERE cim.ContentItemId=ci.Id AND m.LanguageCode=@learnerLanguageCode
       )) AS HasLearnerLanguagePrompt
FROM requested ci
JOIN Lexeme l ON l.ContentItemId=ci.Id
JOIN LexemeForm lf ON lf.Id=(
    SELECT selected.Id FROM LexemeForm selected
    WHERE selected.LexemeId=ci.Id
    ORDER BY selected.IsPrimary DESC,selected.IsCommon DESC,selected.SortOrder LIMIT 1
)
JOIN WritingSystem ws ON ws.Id=lf.PrimaryWritingSystemId
UNION ALL
SELECT ci.StableKey,
       ci.ItemTypeCode,
       ws.Code,
       p.PromptText,
       p.AnswerText,
       p.PronunciationText,
       0 AS IsSmall,
       p.ExplanationLanguageCode=@learnerLanguageCode AS HasLearnerLanguagePrompt
FROM requested ci
JOIN Phrase p ON p.ContentItemId=ci.Id
JOIN WritingSystem ws ON ws.Id=p.WritingSystemId
)
SELECT * FROM hydrated ORDER BY StableKey;
""";

    public const string CompatibleGameDistractors = """
WITH target AS (
    SELECT ci.Id AS ContentItemId,cit.Code AS ItemTypeCode,
           COALESCE(g.WritingSystemId,lf.PrimaryWritingSystemId,p.WritingSystemId) AS WritingSystemId
    FROM ContentItem ci
    JOIN ContentItemType cit ON cit.Id=ci.ItemTypeId
    LEFT JOIN Grapheme g ON g.ContentItemId=ci.Id
    LEFT JOIN LexemeForm lf ON lf.Id=(SELECT x.Id FROM LexemeForm x WHERE x.LexemeId=ci.Id ORDER BY x.IsPrimary DESC,x.IsCommon DESC,x.SortOrder LIMIT 1)
    LEFT JOIN Phrase p ON p.ContentItemId=ci.Id
    WHERE ci.StableKey=@targetStableKey AND ci.IsActive=1
),
target_components AS (
    SELECT DISTINCT gc.ComponentId,gc.IsFormalRadical
    FROM GraphemeComponent gc JOIN target t ON t.ContentItemId=gc.GraphemeId
),
target_count AS (SELECT COUNT(*) AS Value FROM target_components),
shared_grapheme_candidates AS (
    SELECT ci.StableKey,g.ContentItemId,
           COUNT(DISTINCT tc.ComponentId) AS SharedCount,
           MAX(CASE WHEN tc.IsFormalRadical=1 AND gc.IsFormalRadical=1 THEN 1 ELSE 0 END) AS SharesRadical
    FROM target t
    JOIN target_components tc ON 1=1
    JOIN GraphemeComponent gc ON gc.ComponentId=tc.ComponentId
    JOIN Grapheme g ON g.ContentItemId=gc.GraphemeId AND g.WritingSystemId=t.WritingSystemId
    JOIN ContentItem ci ON ci.Id=g.ContentItemId
    WHERE t.ItemTypeCode='grapheme' AND ci.IsActive=1
      AND (@includeSmallForms=1 OR g.IsSmall=0) AND g.ContentItemId<>t.ContentItemId
    GROUP BY ci.StableKey,g.ContentItemId
    ORDER BY SharedCount DESC,SharesRadical DESC,RANDOM()
    LIMIT @limit
),
random_grapheme_candidates AS (
    SELECT ci.StableKey,g.ContentItemId,0 AS SharedCount,0 AS SharesRadical
    FROM target t
    JOIN Grapheme g ON g.WritingSystemId=t.WritingSystemId
    JOIN ContentItem ci ON ci.Id=g.ContentItemId
    WHERE t.ItemTypeCode='grapheme' AND ci.IsActive=1
      AND (@includeSmallForms=1 OR g.IsSmall=0) AND g.ContentItemId<>t.ContentItemId
      AND NOT EXISTS (
          SELECT 1 FROM shared_grapheme_candidates shared
          WHERE shared.ContentItemId=g.ContentItemId
      )
    ORDER BY RANDOM()
    LIMIT @limit
),
grapheme_candidates AS (
    SELECT * FROM shared_grapheme_candidates
    UNION ALL
    SELECT * FROM random_grapheme_candidates
),
lexeme_candidates_after AS (
    SELECT ci.StableKey
    FROM target t
    JOIN ContentItem ci ON ci.Id>t.ContentItemId AND ci.ItemTypeId=(
        SELECT Id FROM ContentItemType WHERE Code='lexeme'
    ) AND ci.IsActive=1
    JOIN LexemeForm lf ON lf.LexemeId=ci.Id AND lf.IsPrimary=1
                      AND lf.PrimaryWritingSystemId=t.WritingSystemId
    WHERE t.ItemTypeCode='lexeme'
      AND NOT EXISTS (
          SELECT 1
          FROM Sense s
          JOIN SenseTag st ON st.SenseId=s.Id
          JOIN Tag tag ON tag.Id=st.TagId
          WHERE s.LexemeId=ci.Id AND tag.Code IN ('X','vulg')
      )
    ORDER BY ci.Id
    LIMIT @limit * 2
),
lexeme_candidates_before AS (
    SELECT ci.StableKey
    FROM target t
    JOIN ContentItem ci ON ci.Id<t.ContentItemId AND ci.ItemTypeId=(
        SELECT Id FROM ContentItemType WHERE Code='lexeme'
    ) AND ci.IsActive=1
    JOIN LexemeForm lf ON lf.LexemeId=ci.Id AND lf.IsPrimary=1
                      AND lf.PrimaryWritingSystemId=t.WritingSystemId
    WHERE t.ItemTypeCode='lexeme'
      AND NOT EXISTS (
          SELECT 1
          FROM Sense s
          JOIN SenseTag st ON st.SenseId=s.Id
          JOIN Tag tag ON tag.Id=st.TagId
          WHERE s.LexemeId=ci.Id AND tag.Code IN ('X','vulg')
      )
    ORDER BY ci.Id DESC
    LIMIT @limit * 2
),
phrase_candidates AS (
    SELECT ci.StableKey
    FROM target t
    JOIN Phrase target_phrase ON target_phrase.ContentItemId=t.ContentItemId
    JOIN Phrase candidate ON candidate.LanguageCode=target_phrase.LanguageCode
      AND candidate.WritingSystemId=target_phrase.WritingSystemId
      AND candidate.ContentItemId<>target_phrase.ContentItemId
    JOIN ContentItem ci ON ci.Id=candidate.ContentItemId AND ci.IsActive=1
    WHERE t.ItemTypeCode='phrase'
    ORDER BY RANDOM()
    LIMIT @limit
)
SELECT StableKey,SharedCount,TargetCount,CandidateCount,SharesRadical FROM (
SELECT c.StableKey,
       c.SharedCount,
       (SELECT Value FROM target_count) AS TargetCount,
       (SELECT COUNT(DISTINCT candidate_component.ComponentId)
        FROM GraphemeComponent candidate_component
        WHERE candidate_component.GraphemeId=c.ContentItemId) AS CandidateCount,
       c.SharesRadical
FROM grapheme_candidates c
UNION ALL
SELECT StableKey,0,0,0,0 FROM lexeme_candidates_after
UNION ALL
SELECT StableKey,0,0,0,0 FROM lexeme_candidates_before
UNION ALL
SELECT StableKey,0,0,0,0 FROM phrase_candidates
)
ORDER BY SharedCount DESC,SharesRadical DESC,ABS(CandidateCount-TargetCount),RANDOM()
LIMIT @limit;
""";

    /// <summary>
    /// Returns one row per stroke in StrokeOrder. The grapheme's key, text, prompt and
    /// pronunciation repeat on every row, with the same fallback chain as the grapheme branch of
    /// the game item query. A grapheme with no strokes, an inactive item, or a non-grapheme key
    /// yields no rows.
    /// </summary>
    public const string TraceableGrapheme = """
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

    /// <summary>
    /// Returns a count from 0 to 5 of how many of the named learner tables exist. The caller
    /// compares it to judge whether a file has the learner schema.
    /// </summary>
    public const string LearnerBackupRecognizedSchema =
"SELECT COUNT(*)\n" +
"FROM sqlite_master\n" +
"WHERE type = 'table'\n" +
"  AND name IN ('SchemaMigration', 'LearnerProfile', 'LearningItem', 'LearningItemProgress', 'LearnerConfusion');";


    /// <summary>
    /// SQLite's integrity check returns one row reading 'ok' when it finds no problems, and
    /// otherwise one row per problem.
    /// </summary>
    public const string LearnerIntegrityCheck = "PRAGMA integrity_check;";
    /// <summary>
    /// Counts the rows of the table-valued foreign key check, so 0 means no violations.
    /// </summary>
    public const string LearnerForeignKeyViolationCount = "SELECT COUNT(*) FROM pragma_foreign_key_check;";

    /// <summary>
    /// IF NOT EXISTS makes this safe to run before every migration pass on new or existing
    /// databases.
    /// </summary>
    public const string LearnerSchemaMigrationBootstrap =
"CREATE TABLE IF NOT EXISTS SchemaMigration (\n" +
"    Version INTEGER PRIMARY KEY,\n" +
"    Name TEXT NOT NULL,\n" +
"    AppliedUtc INTEGER NOT NULL\n" +
");";

    public const string LearnerAppliedMigrations =
"SELECT Version, Name FROM SchemaMigration ORDER BY Version;";

    /// <summary>
    /// Version is the primary key, so recording the same version twice fails with a constraint
    /// error.
    /// </summary>
    public const string LearnerRecordMigration =
"INSERT INTO SchemaMigration(Version, Name, AppliedUtc)\n" +
"VALUES(@version, @name, @appliedUtc);";

    /// <summary>
    /// The trim checks reject empty and whitespace-only codes and keys. MasteryPercent is a REAL
    /// from 0 to 100, while ConfusionPercent is an INTEGER in the same range. A confusion row
    /// cannot link an item to itself. Each index leads with profile and then skill or item, so the
    /// rows for one profile are ordered by those columns.
    /// </summary>
    public const string LearnerMigration1 =
"CREATE TABLE LearnerProfile (\n" +
"    Id TEXT PRIMARY KEY,\n" +
"    TargetLanguageCode TEXT NOT NULL CHECK(length(trim(TargetLanguageCode)) > 0),\n" +
"    ExplanationLanguageCode TEXT NOT NULL CHECK(length(trim(ExplanationLanguageCode)) > 0),\n" +
"    CreatedUtc INTEGER NOT NULL,\n" +
"    LastUsedUtc INTEGER NOT NULL\n" +
");\n" +
"\n" +
"CREATE TABLE LearningItem (\n" +
"    Id INTEGER PRIMARY KEY,\n" +
"    StableKey TEXT NOT NULL UNIQUE CHECK(length(trim(StableKey)) > 0)\n" +
");\n" +
"\n" +
"CREATE TABLE LearningItemProgress (\n" +
"    LearnerProfileId TEXT NOT NULL,\n" +
"    LearningItemId INTEGER NOT NULL,\n" +
"    SkillCode TEXT NOT NULL CHECK(length(trim(SkillCode)) > 0),\n" +
"    MasteryPercent REAL NOT NULL CHECK(MasteryPercent BETWEEN 0 AND 100),\n" +
"    CorrectCount INTEGER NOT NULL CHECK(CorrectCount >= 0),\n" +
"    IncorrectCount INTEGER NOT NULL CHECK(IncorrectCount >= 0),\n" +
"    LastPracticedUtc INTEGER NULL,\n" +
"    LastCorrectUtc INTEGER NULL,\n" +
"    LastIncorrectUtc INTEGER NULL,\n" +
"    PRIMARY KEY(LearnerProfileId, LearningItemId, SkillCode),\n" +
"    FOREIGN KEY(LearnerProfileId) REFERENCES LearnerProfile(Id),\n" +
"    FOREIGN KEY(LearningItemId) REFERENCES LearningItem(Id)\n" +
");\n" +
"\n" +
"CREATE TABLE LearnerConfusion (\n" +
"    LearnerProfileId TEXT NOT NULL,\n" +
"    ExpectedLearningItemId INTEGER NOT NULL,\n" +
"    ConfusedWithLearningItemId INTEGER NOT NULL,\n" +
"    SkillCode TEXT NOT NULL CHECK(length(trim(SkillCode)) > 0),\n" +
"    ConfusionPercent INTEGER NOT NULL CHECK(ConfusionPercent BETWEEN 0 AND 100),\n" +
"    ConfusionCount INTEGER NOT NULL CHECK(ConfusionCount >= 0),\n" +
"    SuccessfulDiscriminationCount INTEGER NOT NULL CHECK(SuccessfulDiscriminationCount >= 0),\n" +
"    LastUpdatedUtc INTEGER NOT NULL,\n" +
"    PRIMARY KEY(LearnerProfileId, ExpectedLearningItemId, ConfusedWithLearningItemId, SkillCode),\n" +
"    FOREIGN KEY(LearnerProfileId) REFERENCES LearnerProfile(Id),\n" +
"    FOREIGN KEY(ExpectedLearningItemId) REFERENCES LearningItem(Id),\n" +
"    FOREIGN KEY(ConfusedWithLearningItemId) REFERENCES LearningItem(Id),\n" +
"    CHECK(ExpectedLearningItemId <> ConfusedWithLearningItemId)\n" +
");\n" +
"\n" +
"CREATE INDEX IX_LearningItemProgress_Profile_Skill_Mastery_Item\n" +
"    ON LearningItemProgress(LearnerProfileId, SkillCode, MasteryPercent, LearningItemId);\n" +
"CREATE INDEX IX_LearnerConfusion_Profile_Expected_Skill_Percent_Confused\n" +
"    ON LearnerConfusion(LearnerProfileId, ExpectedLearningItemId, SkillCode, ConfusionPercent, ConfusedWithLearningItemId);";

    /// <summary>
    /// Holds at most one row per profile and quest; IsActive is limited to 0 or 1 and defaults to
    /// 1.
    /// </summary>
    public const string LearnerMigration2 =
"CREATE TABLE LearnerQuest (\n" +
"    LearnerProfileId TEXT NOT NULL,\n" +
"    QuestStableKey TEXT NOT NULL CHECK(length(trim(QuestStableKey)) > 0),\n" +
"    SelectedOptionCode TEXT NOT NULL CHECK(length(trim(SelectedOptionCode)) > 0),\n" +
"    IsActive INTEGER NOT NULL DEFAULT 1 CHECK(IsActive IN (0,1)),\n" +
"    PRIMARY KEY(LearnerProfileId, QuestStableKey),\n" +
"    FOREIGN KEY(LearnerProfileId) REFERENCES LearnerProfile(Id)\n" +
");\n" +
"CREATE INDEX IX_LearnerQuest_Profile_Active\n" +
"    ON LearnerQuest(LearnerProfileId, IsActive, QuestStableKey);";

    /// <summary>
    /// UNIQUE(QuestStableKey,SortOrder) stops two items in one quest from sharing a position. The
    /// cascades from UserQuest take effect only on connections with SQLite foreign key enforcement
    /// turned on.
    /// </summary>
    public const string LearnerMigration3 =
"CREATE TABLE UserQuest (\n" +
"    StableKey TEXT PRIMARY KEY,\n" +
"    TargetLanguageCode TEXT NOT NULL,\n" +
"    Title TEXT NOT NULL,\n" +
"    Description TEXT NULL,\n" +
"    SortOrder INTEGER NOT NULL,\n" +
"    IsActive INTEGER NOT NULL CHECK(IsActive IN (0,1))\n" +
");\n" +
"CREATE TABLE UserQuestItem (\n" +
"    QuestStableKey TEXT NOT NULL,\n" +
"    LearningItemStableKey TEXT NOT NULL,\n" +
"    SortOrder INTEGER NOT NULL,\n" +
"    PRIMARY KEY(QuestStableKey,LearningItemStableKey),\n" +
"    UNIQUE(QuestStableKey,SortOrder),\n" +
"    FOREIGN KEY(QuestStableKey) REFERENCES UserQuest(StableKey) ON DELETE CASCADE\n" +
");";

    /// <summary>
    /// A phrase's components are keyed by phrase and SortOrder, so each position holds one
    /// component. ComponentStableKey has no foreign key.
    /// </summary>
    public const string LearnerMigration4 =
"CREATE TABLE UserPhrase (\n" +
"    StableKey TEXT PRIMARY KEY,\n" +
"    LanguageCode TEXT NOT NULL,\n" +
"    ExplanationLanguageCode TEXT NOT NULL,\n" +
"    PatternCode TEXT NOT NULL,\n" +
"    PromptText TEXT NOT NULL,\n" +
"    AnswerText TEXT NOT NULL,\n" +
"    PronunciationText TEXT NOT NULL,\n" +
"    WritingSystemCode TEXT NOT NULL\n" +
");\n" +
"CREATE TABLE UserQuestPhrase (\n" +
"    QuestStableKey TEXT NOT NULL,\n" +
"    PhraseStableKey TEXT NOT NULL,\n" +
"    PRIMARY KEY(QuestStableKey,PhraseStableKey),\n" +
"    FOREIGN KEY(QuestStableKey) REFERENCES UserQuest(StableKey) ON DELETE CASCADE,\n" +
"    FOREIGN KEY(PhraseStableKey) REFERENCES UserPhrase(StableKey) ON DELETE CASCADE\n" +
");\n" +
"CREATE TABLE UserPhraseComponent (\n" +
"    PhraseStableKey TEXT NOT NULL,\n" +
"    ComponentStableKey TEXT NOT NULL,\n" +
"    SortOrder INTEGER NOT NULL,\n" +
"    PRIMARY KEY(PhraseStableKey, SortOrder),\n" +
"    FOREIGN KEY(PhraseStableKey) REFERENCES UserPhrase(StableKey) ON DELETE CASCADE\n" +
");\n" +
"CREATE INDEX IX_UserQuestPhrase_Phrase ON UserQuestPhrase(PhraseStableKey,QuestStableKey);\n" +
"CREATE INDEX IX_UserPhrase_TypeWriting ON UserPhrase(LanguageCode,WritingSystemCode,StableKey);";

    /// <summary>
    /// The added columns are nullable, so existing quest items get NULL in both.
    /// </summary>
    public const string LearnerMigration5 =
"ALTER TABLE UserQuestItem ADD COLUMN ObservedText TEXT NULL;\n" +
"ALTER TABLE UserQuestItem ADD COLUMN ObservedPronunciation TEXT NULL;";

    public const string LearnerMigration6 =
"ALTER TABLE UserQuestItem ADD COLUMN ContextualMeaning TEXT NULL;";

    /// <summary>
    /// One example text per profile and content item, removed along with its profile when cascades
    /// are enforced.
    /// </summary>
    public const string LearnerMigration7 =
"CREATE TABLE LearnerExample (\n" +
"    LearnerProfileId TEXT NOT NULL,\n" +
"    ContentItemStableKey TEXT NOT NULL CHECK(length(trim(ContentItemStableKey)) > 0),\n" +
"    Text TEXT NOT NULL CHECK(length(trim(Text)) > 0),\n" +
"    PRIMARY KEY(LearnerProfileId, ContentItemStableKey),\n" +
"    FOREIGN KEY(LearnerProfileId) REFERENCES LearnerProfile(Id) ON DELETE CASCADE\n" +
");";

    public const string LearnerExampleGet =
"SELECT Text FROM LearnerExample WHERE LearnerProfileId=@profileId AND ContentItemStableKey=@stableKey;";

    /// <summary>
    /// On conflict only Text is replaced; the key columns stay as they are.
    /// </summary>
    public const string LearnerExampleUpsert =
"INSERT INTO LearnerExample(LearnerProfileId,ContentItemStableKey,Text)\n" +
"VALUES(@profileId,@stableKey,@text)\n" +
"ON CONFLICT(LearnerProfileId,ContentItemStableKey) DO UPDATE SET Text=excluded.Text;";
    public const string UserQuestHeaders =
"SELECT StableKey,TargetLanguageCode,Title,Description,SortOrder,IsActive\n"+
"FROM UserQuest WHERE (@stableKey IS NULL OR StableKey=@stableKey)\n"+
"ORDER BY SortOrder,StableKey;";
    public const string UserQuestItems =
"SELECT LearningItemStableKey,SortOrder,ObservedText,ObservedPronunciation,ContextualMeaning FROM UserQuestItem\n"+
"WHERE QuestStableKey=@stableKey ORDER BY SortOrder;";
    /// <summary>
    /// On conflict every column except the key is overwritten with the new values.
    /// </summary>
    public const string UserQuestUpsert =
"INSERT INTO UserQuest(StableKey,TargetLanguageCode,Title,Description,SortOrder,IsActive)\n"+
"VALUES(@key,@language,@title,@description,@sortOrder,@isActive)\n"+
"ON CONFLICT(StableKey) DO UPDATE SET TargetLanguageCode=excluded.TargetLanguageCode,\n"+
"  Title=excluded.Title,Description=excluded.Description,SortOrder=excluded.SortOrder,IsActive=excluded.IsActive;";
    /// <summary>
    /// Clearing a quest's items before inserting the new list with UserQuestInsertItem avoids
    /// primary key and SortOrder uniqueness conflicts with the old rows.
    /// </summary>
    public const string UserQuestDeleteItems="DELETE FROM UserQuestItem WHERE QuestStableKey=@stableKey;";
    public const string UserQuestInsertItem="INSERT INTO UserQuestItem(QuestStableKey,LearningItemStableKey,SortOrder,ObservedText,ObservedPronunciation,ContextualMeaning) VALUES(@quest,@item,@sortOrder,@observedText,@observedPronunciation,@contextualMeaning);";
    /// <summary>
    /// Across all user quests, picks one row per item among those with ObservedText set, ordered by
    /// SortOrder and then quest key. The caller inserts the key parameter list between this and
    /// UserQuestItemPresentationsSuffix. Example: an item at SortOrder 1 in quest B and at 4 in
    /// quest A takes B's row, because SortOrder is compared first.
    /// </summary>
    public const string UserQuestItemPresentationsPrefix=
"SELECT LearningItemStableKey,ObservedText,ObservedPronunciation,ContextualMeaning FROM (\n"+
"  SELECT LearningItemStableKey,ObservedText,ObservedPronunciation,ContextualMeaning,\n"+
"         ROW_NUMBER() OVER(PARTITION BY LearningItemStableKey ORDER BY SortOrder,QuestStableKey) RowNumber\n"+
"  FROM UserQuestItem WHERE LearningItemStableKey IN (";
    public const string UserQuestItemPresentationsSuffix=
"  ) AND ObservedText IS NOT NULL\n"+
") WHERE RowNumber=1 ORDER BY LearningItemStableKey;";
    public const string UserQuestPhraseDeleteForQuest="DELETE FROM UserQuestPhrase WHERE QuestStableKey=@quest;";
    /// <summary>
    /// Despite the name this is an upsert: an existing phrase has every non-key column replaced.
    /// </summary>
    public const string UserPhraseInsert=
"INSERT INTO UserPhrase(StableKey,LanguageCode,ExplanationLanguageCode,PatternCode,\n"+
"  PromptText,AnswerText,PronunciationText,WritingSystemCode)\n"+
"VALUES(@key,@language,@explanationLanguage,@pattern,@prompt,@answer,@pronunciation,@writingSystem)\n"+
"ON CONFLICT(StableKey) DO UPDATE SET LanguageCode=excluded.LanguageCode,\n"+
"  ExplanationLanguageCode=excluded.ExplanationLanguageCode,PatternCode=excluded.PatternCode,\n"+
"  PromptText=excluded.PromptText,AnswerText=excluded.AnswerText,\n"+
"  PronunciationText=excluded.PronunciationText,WritingSystemCode=excluded.WritingSystemCode;";
    public const string UserQuestPhraseInsert="INSERT INTO UserQuestPhrase(QuestStableKey,PhraseStableKey) VALUES(@quest,@phrase);";
    public const string UserPhraseComponentDelete="DELETE FROM UserPhraseComponent WHERE PhraseStableKey=@phrase;";
    public const string UserPhraseComponentInsert=
"INSERT INTO UserPhraseComponent(PhraseStableKey,ComponentStableKey,SortOrder)\n"+
"VALUES(@phrase,@component,@sortOrder);";
    /// <summary>
    /// Produces the same eight columns as the game content item query, so the same reader can
    /// handle user phrases. The item type is the literal 'phrase' and IsSmall is 0. The caller
    /// supplies the key list and then UserPhraseItemsSuffix.
    /// </summary>
    public const string UserPhraseItemsPrefix=
"SELECT StableKey,'phrase' AS ItemTypeCode,WritingSystemCode,PromptText,AnswerText,PronunciationText,\n"+
"       0 AS IsSmall,ExplanationLanguageCode=@learnerLanguageCode AS HasLearnerLanguagePrompt\n"+
"FROM UserPhrase WHERE StableKey IN (";
    public const string UserPhraseItemsSuffix=") ORDER BY StableKey;";
    /// <summary>
    /// The four zero columns match the shape of the distractor query (SharedCount, TargetCount,
    /// CandidateCount, SharesRadical). Candidates are other user phrases with the same language and
    /// writing system code, in random order.
    /// </summary>
    public const string UserPhraseCompatibleCandidates=
"SELECT candidate.StableKey,0,0,0,0\n"+
"FROM UserPhrase target\n"+
"JOIN UserPhrase candidate ON candidate.LanguageCode=target.LanguageCode\n"+
"  AND candidate.WritingSystemCode=target.WritingSystemCode\n"+
"  AND candidate.StableKey<>target.StableKey\n"+
"WHERE target.StableKey=@targetStableKey\n"+
"ORDER BY RANDOM() LIMIT @limit;";
    public const string UserQuestRename="UPDATE UserQuest SET Title=@title WHERE StableKey=@stableKey;";
    /// <summary>
    /// Removes the selection rows of every profile for this quest.
    /// </summary>
    public const string UserQuestDeleteSelection="DELETE FROM LearnerQuest WHERE QuestStableKey=@stableKey;";
    public const string UserQuestDelete="DELETE FROM UserQuest WHERE StableKey=@stableKey;";
    /// <summary>
    /// Plain CREATE TEMP TABLE, so the table must not already exist on the connection. The two
    /// low-mastery deletes below read the ids collected into it.
    /// </summary>
    public const string UserQuestCreateDeleteItemTable="CREATE TEMP TABLE QuestDeleteItem(Id INTEGER PRIMARY KEY);";
    public static string UserQuestCollectDeleteItems(int protectedItemCount)
    {
        var protection=protectedItemCount==0 ? string.Empty :
            "AND qi.LearningItemStableKey NOT IN ("+
            string.Join(',',Enumerable.Range(0,protectedItemCount).Select(index=>$"@protected{index}"))+
            ")";
        return "INSERT INTO QuestDeleteItem(Id)\n"+
               "SELECT li.Id\n"+
               "FROM UserQuestItem qi\n"+
               "JOIN LearningItem li ON li.StableKey=qi.LearningItemStableKey\n"+
               "WHERE qi.QuestStableKey=@stableKey "+ protection + ";";
    }
    public const string UserQuestDeleteLowMasteryConfusions=
"DELETE FROM LearnerConfusion\n"+
"WHERE LearnerProfileId=@profileId\n"+
"  AND EXISTS (\n"+
"    SELECT 1\n"+
"    FROM LearningItemProgress p\n"+
"    WHERE p.LearnerProfileId=LearnerConfusion.LearnerProfileId\n"+
"      AND p.SkillCode=LearnerConfusion.SkillCode\n"+
"      AND p.MasteryPercent<@masteryThreshold\n"+
"      AND p.LearningItemId IN (SELECT Id FROM QuestDeleteItem)\n"+
"      AND p.LearningItemId IN (\n"+
"        LearnerConfusion.ExpectedLearningItemId,\n"+
"        LearnerConfusion.ConfusedWithLearningItemId));";
    /// <summary>
    /// Only progress below the threshold is removed; higher-mastery progress for the same items
    /// stays.
    /// </summary>
    public const string UserQuestDeleteLowMasteryProgress=
"DELETE FROM LearningItemProgress\n"+
"WHERE LearnerProfileId=@profileId AND MasteryPercent<@masteryThreshold\n"+
"  AND LearningItemId IN (SELECT Id FROM QuestDeleteItem);";

    public const string LearnerQuestGet =
"SELECT QuestStableKey, SelectedOptionCode, IsActive\n" +
"FROM LearnerQuest\n" +
"WHERE LearnerProfileId=@profileId AND (@activeOnly=0 OR IsActive=1)\n" +
"ORDER BY QuestStableKey;";

    public const string LearnerQuestUpsert =
"INSERT INTO LearnerQuest(LearnerProfileId, QuestStableKey, SelectedOptionCode, IsActive)\n" +
"VALUES(@profileId,@questStableKey,@optionCode,@isActive)\n" +
"ON CONFLICT(LearnerProfileId,QuestStableKey) DO UPDATE SET\n" +
"  SelectedOptionCode=excluded.SelectedOptionCode,\n" +
"  IsActive=excluded.IsActive;";

    public const string LearnerGetProfile =
"SELECT Id, TargetLanguageCode, ExplanationLanguageCode, CreatedUtc, LastUsedUtc\n" +
"FROM LearnerProfile WHERE Id = @id;";

    /// <summary>
    /// Picks the earliest-created profile, using Id as the tiebreak for equal timestamps.
    /// </summary>
    public const string LearnerGetFirstProfile =
"SELECT Id, TargetLanguageCode, ExplanationLanguageCode, CreatedUtc, LastUsedUtc\n" +
"FROM LearnerProfile ORDER BY CreatedUtc, Id LIMIT 1;";

    public const string LearnerInsertProfile =
"INSERT INTO LearnerProfile(Id, TargetLanguageCode, ExplanationLanguageCode, CreatedUtc, LastUsedUtc)\n" +
"VALUES(@id, @targetLanguageCode, @explanationLanguageCode, @createdUtc, @lastUsedUtc);";

    public const string LearnerUpdateProfileLastUsed =
"UPDATE LearnerProfile SET LastUsedUtc = @lastUsedUtc WHERE Id = @id;";

    /// <summary>
    /// Returns no row when the profile has not practised this item with this skill.
    /// </summary>
    public const string LearnerGetProgress =
"SELECT p.MasteryPercent, p.CorrectCount, p.IncorrectCount,\n" +
"       p.LastPracticedUtc, p.LastCorrectUtc, p.LastIncorrectUtc\n" +
"FROM LearningItemProgress p\n" +
"JOIN LearningItem i ON i.Id = p.LearningItemId\n" +
"WHERE p.LearnerProfileId = @profileId AND i.StableKey = @stableKey AND p.SkillCode = @skillCode;";

    public const string LearnerGetAllProgress =
"SELECT i.StableKey, p.SkillCode, p.MasteryPercent, p.CorrectCount, p.IncorrectCount,\n" +
"       p.LastPracticedUtc, p.LastCorrectUtc, p.LastIncorrectUtc\n" +
"FROM LearningItemProgress p\n" +
"JOIN LearningItem i ON i.Id = p.LearningItemId\n" +
"WHERE p.LearnerProfileId = @profileId\n" +
"ORDER BY i.StableKey, p.SkillCode;";

    /// <summary>
    /// The caller appends its stable-key parameter list and then LearnerGetProgressBatchSuffix.
    /// Items without progress are simply missing from the result.
    /// </summary>
    public const string LearnerGetProgressBatchPrefix =
"SELECT i.StableKey, p.MasteryPercent, p.CorrectCount, p.IncorrectCount,\n" +
"       p.LastPracticedUtc, p.LastCorrectUtc, p.LastIncorrectUtc\n" +
"FROM LearningItemProgress p\n" +
"JOIN LearningItem i ON i.Id = p.LearningItemId\n" +
"WHERE p.LearnerProfileId = @profileId AND p.SkillCode = @skillCode AND i.StableKey IN (";

    public const string LearnerGetProgressBatchSuffix =
") ORDER BY i.StableKey;";

    public const string LearnerGetConfusions =
"SELECT confused.StableKey, c.ConfusionPercent, c.ConfusionCount,\n" +
"       c.SuccessfulDiscriminationCount, c.LastUpdatedUtc\n" +
"FROM LearnerConfusion c\n" +
"JOIN LearningItem expected ON expected.Id = c.ExpectedLearningItemId\n" +
"JOIN LearningItem confused ON confused.Id = c.ConfusedWithLearningItemId\n" +
"WHERE c.LearnerProfileId = @profileId\n" +
"  AND expected.StableKey = @expectedStableKey\n" +
"  AND c.SkillCode = @skillCode\n" +
"ORDER BY confused.StableKey;";

    public const string LearnerDeleteConfusionsForProfile =
    """
DELETE FROM LearnerConfusion WHERE LearnerProfileId=@profileId;
""";

    /// <summary>
    /// DO NOTHING leaves an existing item and its Id untouched. LearnerGetItemId is then needed to
    /// read the Id, whether or not the row was just created.
    /// </summary>
    public const string LearnerEnsureItem =
"INSERT INTO LearningItem(StableKey) VALUES(@stableKey)\n" +
"ON CONFLICT(StableKey) DO NOTHING;";

    public const string LearnerGetItemId =
"SELECT Id FROM LearningItem WHERE StableKey = @stableKey;";

    /// <summary>
    /// Writes absolute values on both insert and update, so the caller supplies the new totals
    /// rather than increments.
    /// </summary>
    public const string LearnerUpsertProgress =
"INSERT INTO LearningItemProgress(\n" +
"    LearnerProfileId, LearningItemId, SkillCode, MasteryPercent,\n" +
"    CorrectCount, IncorrectCount, LastPracticedUtc, LastCorrectUtc, LastIncorrectUtc)\n" +
"VALUES(@profileId, @itemId, @skillCode, @masteryPercent,\n" +
"    @correctCount, @incorrectCount, @lastPracticedUtc, @lastCorrectUtc, @lastIncorrectUtc)\n" +
"ON CONFLICT(LearnerProfileId, LearningItemId, SkillCode) DO UPDATE SET\n" +
"    MasteryPercent = excluded.MasteryPercent,\n" +
"    CorrectCount = excluded.CorrectCount,\n" +
"    IncorrectCount = excluded.IncorrectCount,\n" +
"    LastPracticedUtc = excluded.LastPracticedUtc,\n" +
"    LastCorrectUtc = excluded.LastCorrectUtc,\n" +
"    LastIncorrectUtc = excluded.LastIncorrectUtc;";

    /// <summary>
    /// Creates the progress row only when it is missing; an existing row keeps all its values.
    /// </summary>
    public const string LearnerInsertProgressIfMissing =
"INSERT INTO LearningItemProgress(\n" +
"    LearnerProfileId, LearningItemId, SkillCode, MasteryPercent,\n" +
"    CorrectCount, IncorrectCount, LastPracticedUtc, LastCorrectUtc, LastIncorrectUtc)\n" +
"VALUES(@profileId, @itemId, @skillCode, @masteryPercent,\n" +
"    @correctCount, @incorrectCount, @lastPracticedUtc, @lastCorrectUtc, @lastIncorrectUtc)\n" +
"ON CONFLICT(LearnerProfileId, LearningItemId, SkillCode) DO NOTHING;";

    public const string LearnerUpsertConfusion =
"INSERT INTO LearnerConfusion(\n" +
"    LearnerProfileId, ExpectedLearningItemId, ConfusedWithLearningItemId, SkillCode,\n" +
"    ConfusionPercent, ConfusionCount, SuccessfulDiscriminationCount, LastUpdatedUtc)\n" +
"VALUES(@profileId, @expectedItemId, @confusedItemId, @skillCode,\n" +
"    @confusionPercent, @confusionCount, @successfulCount, @lastUpdatedUtc)\n" +
"ON CONFLICT(LearnerProfileId, ExpectedLearningItemId, ConfusedWithLearningItemId, SkillCode) DO UPDATE SET\n" +
"    ConfusionPercent = excluded.ConfusionPercent,\n" +
"    ConfusionCount = excluded.ConfusionCount,\n" +
"    SuccessfulDiscriminationCount = excluded.SuccessfulDiscriminationCount,\n" +
"    LastUpdatedUtc = excluded.LastUpdatedUtc;";

    /// <summary>
    /// Reads the content database's Quest and QuestItem tables and lists only active quests.
    /// UserQuestsContainingItem below has no active filter.
    /// </summary>
    public const string QuestsContainingItem =
"SELECT q.StableKey,q.Title,q.Description\n" +
"FROM Quest q\n" +
"WHERE q.IsActive=1 AND EXISTS (\n" +
"    SELECT 1 FROM QuestItem qi\n" +
"    WHERE qi.QuestId=q.Id AND qi.LearningItemStableKey=@itemStableKey\n" +
")\n" +
"ORDER BY q.SortOrder,q.StableKey;";

    public const string UserQuestsContainingItem =
"SELECT q.StableKey,q.Title,q.Description\n" +
"FROM UserQuest q\n" +
"WHERE EXISTS (\n" +
"    SELECT 1 FROM UserQuestItem qi\n" +
"    WHERE qi.QuestStableKey=q.StableKey AND qi.LearningItemStableKey=@itemStableKey\n" +
")\n" +
"ORDER BY q.SortOrder,q.StableKey;";

    public const string QuestDefinitions =
"SELECT StableKey,TargetLanguageCode,Title,Description,SortOrder,IsActive,IsFree\r\n" +
"FROM Quest WHERE (@stableKey IS NULL OR StableKey=@stableKey) AND (@includeInactive=1 OR IsActive=1)\r\n" +
"ORDER BY SortOrder,StableKey;";

    public const string QuestItems =
"SELECT qi.LearningItemStableKey,qi.SortOrder FROM QuestItem qi\r\n" +
"JOIN Quest q ON q.Id=qi.QuestId WHERE q.StableKey=@stableKey ORDER BY qi.SortOrder;";

    public const string QuestOptions =
"SELECT qo.Id,qo.OptionCode,qo.DisplayName,qo.SortOrder,qo.IsDefault\r\n" +
"FROM QuestOption qo JOIN Quest q ON q.Id=qo.QuestId\r\n" +
"WHERE q.StableKey=@stableKey ORDER BY qo.SortOrder;";

    public const string QuestOptionSkills =
"SELECT SkillCode FROM QuestOptionSkill WHERE QuestOptionId=@optionId ORDER BY SortOrder;";

    /// <summary>
    /// Catalog queries bind parameters with $ names.
    /// </summary>
    public static class Marketplace
    {
        /// <summary>
        /// Holds three statements, so the reader advances through three result sets in order:
        /// target languages, difficulty pairs (leaving out empty codes), then tags.
        /// </summary>
        public const string FilterOptions="""
SELECT DISTINCT TargetLanguageCode FROM CatalogQuest ORDER BY TargetLanguageCode;
SELECT DISTINCT DifficultyScheme,DifficultyCode FROM CatalogQuest
    WHERE DifficultyCode <> '' ORDER BY DifficultyScheme,DifficultyCode;
SELECT DISTINCT Tag FROM CatalogQuestTag ORDER BY Tag;
""";
        /// <summary>
        /// Reads the revision from the single metadata row with Id 1.
        /// </summary>
        public const string Revision="SELECT Revision FROM CatalogMetadata WHERE Id = 1;";
        public const string SchemaVersion="PRAGMA user_version;";
        public const string Integrity="PRAGMA integrity_check;";
        /// <summary>
        /// Returns one row per violation rather than a count, unlike
        /// LearnerForeignKeyViolationCount.
        /// </summary>
        public const string ForeignKeys="PRAGMA foreign_key_check;";
        /// <summary>
        /// LIMIT 0 returns no rows; the statement only succeeds when every listed table and column
        /// exists, so running it checks the catalog's shape.
        /// </summary>
        public const string ValidateShape=
"SELECT q.QuestId,q.StableKey,q.Title,q.Description,q.TargetLanguageCode,\n" +
"    q.MetadataLanguageCode,q.DifficultyScheme,q.DifficultyCode,q.Author,\n" +
"    q.ItemCount,q.QuestVersion,q.PackageBlobName,q.PackageSha256,q.PackageBytes,q.IsFree,\n" +
"    q.UpdatedUtc,t.Tag,s.Title,s.Description\n" +
"FROM CatalogQuest q LEFT JOIN CatalogQuestTag t ON t.QuestId=q.QuestId\n" +
"LEFT JOIN CatalogQuestSearch s ON s.rowid=q.rowid LIMIT 0;";
        /// <summary>
        /// A null value disables its filter, and $text is applied through MATCH on
        /// CatalogQuestSearch. Ordering by case-insensitive title with QuestId as the tiebreak
        /// keeps pages stable. Example: $limit 20 with $offset 40 returns the third page.
        /// </summary>
        public const string Search=
"SELECT q.QuestId,q.StableKey,q.Title,q.Description,q.TargetLanguageCode,\n" +
"    q.MetadataLanguageCode,q.DifficultyScheme,q.DifficultyCode,q.Author,\n" +
"    q.ItemCount,q.QuestVersion,q.PackageBlobName,q.PackageSha256,q.PackageBytes,q.IsFree\n" +
"FROM CatalogQuest q\n" +
"WHERE ($text IS NULL OR q.rowid IN\n" +
"    (SELECT rowid FROM CatalogQuestSearch WHERE CatalogQuestSearch MATCH $text))\n" +
"    AND ($target IS NULL OR q.TargetLanguageCode=$target)\n" +
"    AND ($metadata IS NULL OR q.MetadataLanguageCode=$metadata)\n" +
"    AND ($scheme IS NULL OR q.DifficultyScheme=$scheme)\n" +
"    AND ($difficulty IS NULL OR q.DifficultyCode=$difficulty)\n" +
"    AND ($free IS NULL OR q.IsFree=$free)\n" +
"    AND ($tag IS NULL OR EXISTS\n" +
"        (SELECT 1 FROM CatalogQuestTag t WHERE t.QuestId=q.QuestId AND t.Tag=$tag))\n" +
"ORDER BY q.Title COLLATE NOCASE,q.QuestId LIMIT $limit OFFSET $offset;";
    }
}
