// Part of the replacement for the marketplace HTTPS Function: the catalog snapshot it publishes, a
// SQLite file in the catalog schema built from a small local list of quests.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace Jallenix.MarketplaceFunction;

/// <summary>One quest as the catalog lists it; Scheme and Level are its difficulty.</summary>
public sealed record CatalogEntry(
    string StableKey, string Title, string? Description, string Language, string? Scheme, string? Level,
    string? Author, int ItemCount, bool IsFree, params string[] Tags);

internal static class CatalogSnapshot
{
    public const int SchemaVersion = 1;

    private const string Schema = """
        CREATE TABLE CatalogQuest(QuestId TEXT PRIMARY KEY, StableKey TEXT NOT NULL UNIQUE, Title TEXT NOT NULL,
            Description TEXT, TargetLanguageCode TEXT NOT NULL, MetadataLanguageCode TEXT NOT NULL, DifficultyScheme TEXT,
            DifficultyCode TEXT, Author TEXT, ItemCount INTEGER NOT NULL, QuestVersion INTEGER NOT NULL,
            PackageBlobName TEXT NOT NULL, PackageSha256 TEXT NOT NULL, PackageBytes INTEGER NOT NULL,
            IsFree INTEGER NOT NULL, UpdatedUtc TEXT NOT NULL);
        CREATE TABLE CatalogQuestTag(QuestId TEXT NOT NULL REFERENCES CatalogQuest(QuestId), Tag TEXT NOT NULL,
            PRIMARY KEY(QuestId, Tag));
        CREATE VIRTUAL TABLE CatalogQuestSearch USING fts5(Title, Description);
        CREATE TABLE CatalogMetadata(Id INTEGER PRIMARY KEY CHECK (Id = 1), Revision INTEGER NOT NULL);
        """;

    /// <summary>Ten quests in three languages, free and paid, plus a 48-part vocabulary series.</summary>
    public static IEnumerable<CatalogEntry> DefaultQuests =>
    [
        new("ja:kana", "Hiragana and Katakana", "Read every kana by sight and sound.", "ja", "jlpt", "N5", "Jallenix", 92, true, "kana", "beginner"),
        new("ja:verbs", "Everyday Verbs", "Verbs for waking, eating, working and sleeping.", "ja", "jlpt", "N5", "Jallenix", 60, true, "verbs", "daily-life"),
        new("ja:shopping-kanji", "Kanji for Shopping", "Prices, sizes and signs in the shop.", "ja", "jlpt", "N4", "Jallenix", 45, false, "kanji", "shopping"),
        new("ja:travel", "Travel Conversations", "Trains, hotels and asking the way.", "ja", "jlpt", "N3", "Mika Sato", 80, false, "travel", "daily-life"),
        new("ja:keigo", "Business Keigo", "Polite and humble forms for the office.", "ja", "jlpt", "N2", "Mika Sato", 70, false, "work"),
        new("ja:anime", "Anime Phrases", "Lines every fan hears, with what they mean.", "ja", null, null, null, 40, true, "culture"),
        new("ko:hangul", "Hangul Starter", "Letters and syllable blocks.", "ko", "topik", "1", "Jallenix", 40, true, "beginner"),
        new("ko:cafe", "Ordering at a Café", "Drinks, sizes and paying.", "ko", "topik", "2", "Jun Park", 30, false, "food", "daily-life"),
        new("zh:tones", "Mandarin Tones", "Hear and say the four tones.", "zh", "hsk", "1", "Jallenix", 35, true, "pronunciation"),
        new("zh:food", "Chinese Menus", null, "zh", "hsk", "2", "Jallenix", 50, false, "food"),
        .. Enumerable.Range(1, 48).Select(part => new CatalogEntry(
            $"ja:n5-vocabulary-{part}", $"N5 Vocabulary, Part {part:00}", "Fifty words from the N5 list.", "ja", "jlpt", "N5", "Jallenix", 50, true, "vocabulary")),
    ];

    /// <summary>Writes the quests and the revision to a new SQLite file at path.</summary>
    public static void Write(string path, IEnumerable<CatalogEntry> quests, long revision)
    {
        File.Delete(path);
        using var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Pooling = false }.ToString());
        connection.Open();
        using var transaction = connection.BeginTransaction();
        var updated = DateTimeOffset.UtcNow.ToString("O");
        Execute($"PRAGMA user_version = {SchemaVersion};" + Schema + "INSERT INTO CatalogMetadata(Id, Revision) VALUES (1, $revision);", ("$revision", revision));
        foreach (var quest in quests)
        {
            var id = new Guid(MD5.HashData(Encoding.UTF8.GetBytes(quest.StableKey))).ToString();
            // The quest's package, which the Function would serve under PackageBlobName.
            var package = JsonSerializer.SerializeToUtf8Bytes(quest);
            Execute("INSERT INTO CatalogQuest VALUES ($id, $key, $title, $description, $language, 'en', $scheme, $level, $author, $items, 1, $blob, $sha, $bytes, $free, $updated);",
                ("$id", id), ("$key", quest.StableKey), ("$title", quest.Title), ("$description", quest.Description),
                ("$language", quest.Language), ("$scheme", quest.Scheme), ("$level", quest.Level), ("$author", quest.Author),
                ("$items", quest.ItemCount), ("$blob", $"{quest.StableKey}.v1.json"), ("$sha", Convert.ToHexStringLower(SHA256.HashData(package))),
                ("$bytes", package.Length), ("$free", quest.IsFree), ("$updated", updated));
            foreach (var tag in quest.Tags) Execute("INSERT INTO CatalogQuestTag VALUES ($id, $tag);", ("$id", id), ("$tag", tag));
        }

        Execute("INSERT INTO CatalogQuestSearch(rowid, Title, Description) SELECT rowid, Title, Description FROM CatalogQuest;");
        transaction.Commit();

        void Execute(string sql, params (string Name, object? Value)[] parameters)
        {
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = sql;
            foreach (var (name, value) in parameters) command.Parameters.AddWithValue(name, value ?? DBNull.Value);
            command.ExecuteNonQuery();
        }
    }
}
