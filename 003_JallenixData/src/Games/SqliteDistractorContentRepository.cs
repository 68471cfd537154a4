using Jallenix.Common.Configuration;
using Jallenix.Interface.Data.Games;
using Jallenix.Interface.Database;
using Jallenix.Models.Games;
using Jallenix.Queries;
using Microsoft.Data.Sqlite;

namespace Jallenix.Data.Games;

/// <summary>
/// Game items and their compatible distractors: content items from the content database, the
/// learner's own phrases (user:{language}:phrase:* keys) from the learner database.
/// </summary>
public sealed class SqliteDistractorContentRepository(
    IContentDatabaseService database,
    AppConfig appConfig,
    ILearnerDatabaseService learnerDatabase)
    : IDistractorContentRepository
{
    /// <summary>
    /// Null for a blank key or one that names no active item.
    /// </summary>
    public async Task<GameContentItem?> GetItemAsync(string stableKey, CancellationToken cancellationToken) =>
        string.IsNullOrWhiteSpace(stableKey) ? null : (await GetItemsAsync([stableKey], cancellationToken)).FirstOrDefault();

    /// <summary>
    /// One item per known key, ordered by key within each database; unknown keys are left out.
    /// </summary>
    public async Task<IReadOnlyList<GameContentItem>> GetItemsAsync(
        IReadOnlyCollection<string> stableKeys,
        CancellationToken cancellationToken)
    {
        var keys = stableKeys.Distinct(StringComparer.Ordinal).ToLookup(IsUserPhrase);
        var items = new List<GameContentItem>();
        if (keys[false].Any())
        {
            await using var connection = await database.OpenContentAsync(cancellationToken);
            items.AddRange(await ReadItemsAsync(connection, Query.GameContentItemPrefix, Query.GameContentItemSuffix, keys[false], cancellationToken));
        }
        if (keys[true].Any())
        {
            await using var connection = await OpenLearnerAsync(cancellationToken);
            items.AddRange(await ReadItemsAsync(connection, Query.UserPhraseItemsPrefix, Query.UserPhraseItemsSuffix, keys[true], cancellationToken));
        }
        return items.DistinctBy(item => item.StableKey).ToArray();
    }

    public Task<IReadOnlyList<ContentDistractorCandidate>> GetCompatibleCandidatesAsync(
        string targetStableKey,
        int limit,
        CancellationToken cancellationToken) =>
        GetCompatibleCandidatesAsync(targetStableKey, limit, cancellationToken, default);

    /// <summary>
    /// Items of the target's kind and writing system, those sharing the most components first;
    /// small kana only when the eligibility allows them.
    /// </summary>
    public async Task<IReadOnlyList<ContentDistractorCandidate>> GetCompatibleCandidatesAsync(
        string targetStableKey,
        int limit,
        CancellationToken cancellationToken,
        DistractorEligibility eligibility)
    {
        var userPhrase = IsUserPhrase(targetStableKey);
        await using var connection = userPhrase
            ? await OpenLearnerAsync(cancellationToken)
            : await database.OpenContentAsync(cancellationToken);
        return await connection.ReadAllAsync(
            userPhrase ? Query.UserPhraseCompatibleCandidates : Query.CompatibleGameDistractors,
            [("@targetStableKey", targetStableKey), ("@limit", limit), ("@includeSmallForms", eligibility.IncludeSmallForms)],
            reader => new ContentDistractorCandidate(
                reader.GetString(0), reader.GetInt32(1), reader.GetInt32(2), reader.GetInt32(3), reader.GetBoolean(4)),
            cancellationToken);
    }

    private static bool IsUserPhrase(string stableKey) =>
        stableKey.StartsWith("user:", StringComparison.Ordinal) && stableKey.Contains(":phrase:", StringComparison.Ordinal);

    private async Task<SqliteConnection> OpenLearnerAsync(CancellationToken cancellationToken)
    {
        await learnerDatabase.InitializeAsync(cancellationToken);
        var connection = learnerDatabase.CreateWritableConnection();
        await connection.OpenAsync(cancellationToken);
        return connection;
    }

    /// <summary>
    /// Binds each key as @item{n} between the query's prefix and suffix; the columns are read by
    /// position, since the two databases name the third one differently.
    /// </summary>
    private Task<List<GameContentItem>> ReadItemsAsync(
        SqliteConnection connection,
        string prefix,
        string suffix,
        IEnumerable<string> keys,
        CancellationToken cancellationToken)
    {
        var parameters = keys.Select((key, index) => ($"@item{index}", (object?)key)).ToArray();
        return connection.ReadAllAsync(
            prefix + string.Join(',', parameters.Select(parameter => parameter.Item1)) + suffix,
            [.. parameters, ("@learnerLanguageCode", appConfig.LearnerLanguageCode)],
            reader => new GameContentItem(
                reader.GetString(0), reader.GetString(1), reader.GetString(2), reader.GetString(3),
                reader.GetString(4), reader.GetString(5), reader.GetBoolean(6), reader.GetBoolean(7)),
            cancellationToken);
    }
}
