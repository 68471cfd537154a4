/*
 * Answers dictionary searches by meaning by querying the lexeme and grapheme repositories at the
 * same time, merging rows that share a written form, and ranking the merged candidates. The first
 * search, or an explicit warm-up, runs as one shared "cold execution" under a lock. Other callers
 * that arrive while it runs wait on the same task instead of starting their own. When any cold
 * execution succeeds, a warm flag is set, and every later search goes straight to SearchCoreAsync
 * on the thread pool. A failed cold execution clears itself without setting the flag, so the next
 * caller starts a fresh one.
 */
using System.Linq;
using System.Runtime.CompilerServices;
using Jallenix.Interface.Dictionary;
using Jallenix.Interface.Data.Dictionary;
using Jallenix.Models.Dictionary;
using Jallenix.Models.Writing;
using Microsoft.Extensions.Logging;

namespace Jallenix.Dictionary;

public sealed class DictionarySearchService : IDictionarySearchService
{
    /// <summary>
    /// Warm-up runs a real search with this term and limit. Its results are used only by a real
    /// search that asks for exactly this term, with no writing system filter and this limit.
    /// </summary>
    private const string WarmUpSearchTerm = "silver";
    private const int WarmUpLimit = 50;

    private readonly ILexemeRepository _lexemes;
    private readonly IGraphemeRepository _graphemes;
    private readonly ILogger<DictionarySearchService> _logger;
    /// <summary>
    /// The cold execution now in flight, or null. It is read and replaced only under
    /// _warmStateSync, and the execution clears it itself when it ends.
    /// </summary>
    private ColdExecution? _coldExecution;
    /// <summary>
    /// Set to true only after a cold execution succeeds and never reset, so once it is true every
    /// later search skips coordination.
    /// </summary>
    private bool _isWarm;
    /// <summary>
    /// Incremented for each cold execution, so a finishing execution can tell whether the slot
    /// still holds itself.
    /// </summary>
    private long _coldExecutionId;
    private readonly object _warmStateSync = new();

    public DictionarySearchService(
        ILexemeRepository lexemes,
        IGraphemeRepository graphemes,
        ILogger<DictionarySearchService> logger)
    {
        _lexemes = lexemes;
        _graphemes = graphemes;
        _logger = logger;
    }

    public async Task<IReadOnlyList<DictionarySearchResult>> SearchByMeaningAsync(
        string searchText,
        string? writingSystemCode,
        int limit,
        CancellationToken cancellationToken)
    {
        // Creates an activity only when none is ambient, so the logs below carry a W3C trace id.
        // The using stops the activity at method exit. Activity.Current flows into tasks started
        // from here.
        using var activity = System.Diagnostics.Activity.Current is null
            ? new System.Diagnostics.Activity("Jallenix.DictionarySearch").SetIdFormat(System.Diagnostics.ActivityIdFormat.W3C).Start()
            : null;
        var operationId = System.Diagnostics.Activity.Current?.TraceId.ToString() ?? "none";
        var request = new SearchRequest(searchText, writingSystemCode, limit);
        // Read outside the lock, so it only labels the start log. The decision whether to
        // coordinate is made under the lock below.
        var warmStatus = _isWarm ? "WarmSearch" : "ColdSearch";
        _logger.LogInformation(
            "[PERF][DictionarySearch][OperationId:{OperationId}] Service search START. Status={WarmStatus}, Text={SearchText}, WritingSystem={WritingSystem}, Limit={Limit}",
            operationId,
            warmStatus,
            request.SearchText,
            request.WritingSystemCode ?? "All",
            request.Limit);
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();

        IReadOnlyList<DictionarySearchResult>? results = null;
        // While the path is cold, the search joins the running cold execution or starts one. A
        // shared execution for another request only warms the path, and if another caller's one
        // fails while this token is live, the search runs on its own below.
        ColdExecution? execution = null;
        var ownsExecution = false;
        lock (_warmStateSync)
        {
            if (!_isWarm)
            {
                // The caller that starts the execution owns it, and failures of that execution
                // propagate to this caller instead of falling back.
                ownsExecution = _coldExecution is null;
                // A RealSearch execution gets no cancellation source, so cancelling this caller's
                // token does not stop the shared search that later joiners may depend on.
                execution = _coldExecution ?? StartColdExecutionLocked(request, ColdExecutionOrigin.RealSearch, cancellationToken);
            }
        }

        if (execution is not null)
        {
            try
            {
                // WaitAsync lets this caller stop waiting on cancellation while the shared task
                // keeps running.
                var shared = await execution.Task.WaitAsync(cancellationToken).ConfigureAwait(false);
                // Record value equality decides reuse: text, writing system code and limit must
                // all match. For example, a search for "silver" with no filter and limit 50 can
                // take the warm-up's results, while the same search with limit 20 waits and then
                // searches again.
                if (execution.Request == request)
                    results = shared;
            }
            catch when (!ownsExecution && !cancellationToken.IsCancellationRequested)
            {
            }
        }

        // Reached when the path was already warm, the joined execution served a different request,
        // or a joined execution owned by another caller failed. If the token is already cancelled,
        // Task.Run does not start the search.
        results ??= await Task.Run(
            () => SearchCoreAsync(request.SearchText, request.WritingSystemCode, request.Limit, cancellationToken),
            cancellationToken).ConfigureAwait(false);

        stopwatch.Stop();
        _logger.LogInformation(
            "[PERF][DictionarySearch][OperationId:{OperationId}] Service search END. ElapsedMs={ElapsedMs}, ResultCount={ResultCount}",
            operationId,
            stopwatch.ElapsedMilliseconds,
            results.Count);

        return results;
    }

    /// <summary>
    /// Ensures that one cold execution has succeeded, either by starting one with the fixed warm-up
    /// request or by waiting on one already running. The loop retries only when a joined execution
    /// owned by someone else fails and this token is not cancelled; the next pass then joins a
    /// newer execution or starts its own. Cancellation, or failure of an execution this call
    /// started, ends the call with that exception.
    /// </summary>
    public async Task WarmUpAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation("[PERF][DictionarySearch] Warm-up requested.");

        while (true)
        {
            bool ownsExecution;
            ColdExecution execution;

            lock (_warmStateSync)
            {
                if (_isWarm)
                {
                    _logger.LogInformation("[PERF][DictionarySearch] Warm-up skipped because production path is already warm.");
                    break;
                }

                if (_coldExecution is not null)
                {
                    execution = _coldExecution;
                    ownsExecution = false;
                    _logger.LogInformation(
                        "[PERF][DictionarySearch] Warm-up coordinated with production search already in progress. Origin={Origin}",
                        execution.Origin);
                }
                else
                {
                    // A warm-up execution gets a source linked to this token, so cancelling the
                    // warm-up also cancels its repository queries.
                    execution = StartColdExecutionLocked(
                        new SearchRequest(WarmUpSearchTerm, null, WarmUpLimit),
                        ColdExecutionOrigin.StartupWarmUp,
                        cancellationToken);
                    ownsExecution = true;
                    _logger.LogInformation(
                        "[PERF][DictionarySearch] Warm-up started. Term={SearchText}",
                        WarmUpSearchTerm);
                }
            }

            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                await execution.Task.WaitAsync(cancellationToken).ConfigureAwait(false);
                stopwatch.Stop();
                _logger.LogInformation(
                    "[PERF][DictionarySearch] Warm-up completed. ElapsedMs={ElapsedMs}",
                    stopwatch.ElapsedMilliseconds);
            }
            catch when (!ownsExecution && !cancellationToken.IsCancellationRequested)
            {
                continue;
            }

            break;
        }
    }

    /// <summary>
    /// Must be called while holding _warmStateSync, as both callers do. The new execution is
    /// published in _coldExecution before the lock is released. Because the task's finally block
    /// also takes the lock, the task cannot clear the slot before the slot has been set.
    /// </summary>
    private ColdExecution StartColdExecutionLocked(
        SearchRequest request,
        ColdExecutionOrigin origin,
        CancellationToken underlyingCancellationToken)
    {
        var id = ++_coldExecutionId;
        var cancellation = origin == ColdExecutionOrigin.StartupWarmUp
            ? CancellationTokenSource.CreateLinkedTokenSource(underlyingCancellationToken)
            : null;
        // CancellationToken.None ensures the task always starts and its finally block runs. The
        // slot is therefore cleared, and any linked source disposed, even if the caller's token
        // was already cancelled.
        var task = Task.Run(
            () => RunColdExecutionAsync(id, request, origin, cancellation),
            CancellationToken.None);
        return _coldExecution = new ColdExecution(id, request, origin, task, cancellation);
    }

    /// <summary>
    /// Runs the measured search for one cold execution and records the outcome in shared state. The
    /// task it returns is the one every joiner awaits.
    /// </summary>
    private async Task<IReadOnlyList<DictionarySearchResult>> RunColdExecutionAsync(
        long id,
        SearchRequest request,
        ColdExecutionOrigin origin,
        CancellationTokenSource? cancellation)
    {
        try
        {
            var results = await ExecuteMeasuredSearchAsync(
                    request,
                    $"Cold{origin}",
                    cancellation?.Token ?? CancellationToken.None)
                .ConfigureAwait(false);
            // Setting the flag before the finally block clears the slot means that a caller taking
            // the lock in between sees the path as warm and starts no new execution. On failure or
            // cancellation this line is skipped, so the flag stays false.
            lock (_warmStateSync)
                _isWarm = true;
            return results;
        }
        finally
        {
            lock (_warmStateSync)
            {
                // Clears the slot only if it still holds this execution, matched by id.
                if (_coldExecution?.Id == id)
                    _coldExecution = null;
            }
            cancellation?.Dispose();
        }
    }

    /// <summary>
    /// Logs the same way as SearchByMeaningAsync, but with Status set to "ColdStartupWarmUp" or
    /// "ColdRealSearch" from the origin name, so cold timings can be told apart in the logs.
    /// </summary>
    private async Task<IReadOnlyList<DictionarySearchResult>> ExecuteMeasuredSearchAsync(
        SearchRequest request,
        string warmStatus,
        CancellationToken cancellationToken)
    {
        using var activity = System.Diagnostics.Activity.Current is null
            ? new System.Diagnostics.Activity("Jallenix.DictionarySearch").SetIdFormat(System.Diagnostics.ActivityIdFormat.W3C).Start()
            : null;
        var operationId = System.Diagnostics.Activity.Current?.TraceId.ToString() ?? "none";
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        _logger.LogInformation(
            "[PERF][DictionarySearch][OperationId:{OperationId}] Service search START. Status={WarmStatus}, Text={SearchText}, WritingSystem={WritingSystem}, Limit={Limit}",
            operationId,
            warmStatus,
            request.SearchText,
            request.WritingSystemCode ?? "All",
            request.Limit);

        var results = await Task.Run(
                () => SearchCoreAsync(
                    request.SearchText,
                    request.WritingSystemCode,
                    request.Limit,
                    cancellationToken),
                cancellationToken)
            .ConfigureAwait(false);

        stopwatch.Stop();
        _logger.LogInformation(
            "[PERF][DictionarySearch][OperationId:{OperationId}] Service search END. ElapsedMs={ElapsedMs}, ResultCount={ResultCount}",
            operationId,
            stopwatch.ElapsedMilliseconds,
            results.Count);
        return results;
    }

    /// <summary>
    /// Queries both repositories at the same time, folds lexeme rows into candidates, merges
    /// grapheme rows into matching lexeme candidates, then filters, ranks and trims the list. The
    /// text parameter is passed to the repositories as given.
    /// </summary>
    private async Task<IReadOnlyList<DictionarySearchResult>> SearchCoreAsync(
        string normalized,
        string? writingSystemCode,
        int limit,
        CancellationToken cancellationToken)
    {
        var operationId = System.Diagnostics.Activity.Current?.TraceId.ToString() ?? "none";
        var parallelStopwatch = System.Diagnostics.Stopwatch.StartNew();

        // MeasureSourceAsync calls each repository delegate immediately, so both queries are in
        // flight before WhenAll. If either query fails, WhenAll rethrows and no partial result is
        // returned.
        var lexemeTask = MeasureSourceAsync(
            "Lexeme",
            () => _lexemes.SearchRepresentationsByMeaningAsync(
                normalized, writingSystemCode, cancellationToken),
            operationId);
        var graphemeTask = MeasureSourceAsync(
            "Grapheme",
            () => _graphemes.SearchByMeaningAsync(
                normalized, writingSystemCode, cancellationToken),
            operationId);
        await Task.WhenAll(lexemeTask, graphemeTask).ConfigureAwait(false);
        parallelStopwatch.Stop();
        _logger.LogInformation(
            "[PERF][DictionarySearch][OperationId:{OperationId}] Parallel source wait END. ElapsedMs={ElapsedMs}",
            operationId,
            parallelStopwatch.ElapsedMilliseconds);

        var combinationStopwatch = System.Diagnostics.Stopwatch.StartNew();

        var candidates = new List<Candidate>();

        // Rows that share lexeme key and text (ordinal) and writing system code (case-insensitive)
        // become one candidate. The best row supplies text and writing system: lowest MatchRank,
        // then common, then lowest representation order. Meanings and linked grapheme keys are
        // unioned, IsCommon is true if any row is common, and rank and order take their minimums.
        // For example, rows with rank 2 and code "abc" and rank 1 and code "ABC" merge, and the
        // candidate takes the rank 1 row's writing system.
        foreach (var group in lexemeTask.Result.GroupBy(x => (x.LexemeStableKey, x.Text, WritingSystem: x.WritingSystem.Code), LexemeIdentityComparer.Instance))
        {
            var ordered = group
                .OrderBy(x => x.MatchRank)
                .ThenByDescending(x => x.IsCommon)
                .ThenBy(x => x.RepresentationSortOrder)
                .ToArray();
            candidates.Add(new Candidate(
                ordered[0].Text,
                ordered[0].WritingSystem,
                UnionMeanings(ordered.SelectMany(x => x.MatchingMeanings)),
                ordered[0].LexemeStableKey,
                null,
                ordered.Any(x => x.IsCommon),
                ordered.Min(x => x.MatchRank),
                ordered.Min(x => x.RepresentationSortOrder),
                ordered.SelectMany(x => x.LinkedGraphemeStableKeys).ToHashSet(StringComparer.Ordinal)));
        }

        foreach (var grapheme in graphemeTask.Result)
        {
            // Exact search results and bridge links must match the full key.
            var existing = candidates.FirstOrDefault(candidate =>
                candidate.LinkedGraphemeStableKeys.Contains(grapheme.GraphemeStableKey)
                && StringComparer.Ordinal.Equals(candidate.Text, grapheme.Text)
                && StringComparer.OrdinalIgnoreCase.Equals(candidate.WritingSystem.Code, grapheme.WritingSystem.Code));
            if (existing is not null)
            {
                // If several graphemes merge into one candidate, the last one's key is kept.
                // Meanings accumulate, and rank and sort order keep the minimum. Graphemes do not
                // change IsCommon.
                existing.GraphemeStableKey = grapheme.GraphemeStableKey;
                existing.Meanings = UnionMeanings(existing.Meanings.Concat(grapheme.MatchingMeanings));
                existing.MatchRank = Math.Min(existing.MatchRank, grapheme.MatchRank);
                existing.SortOrder = Math.Min(existing.SortOrder, grapheme.SortOrder);
            }
            else
            {
                // A grapheme-only candidate has no lexeme key and counts as not common.
                candidates.Add(new Candidate(
                    grapheme.Text,
                    grapheme.WritingSystem,
                    grapheme.MatchingMeanings,
                    null,
                    grapheme.GraphemeStableKey,
                    false,
                    grapheme.MatchRank,
                    grapheme.SortOrder,
                    new HashSet<string>()));
            }
        }

        // The writing system filter is applied again here, case-insensitively, after merging. Ties
        // fall through rank, common first, sort order, case-insensitive text, then ordinal lexeme
        // key, where the null keys of grapheme-only candidates sort first. Take yields nothing for
        // a limit of zero or less.
        var results = candidates
            .Where(x => writingSystemCode is null
                || StringComparer.OrdinalIgnoreCase
                    .Equals(x.WritingSystem.Code, writingSystemCode))
            .OrderBy(x => x.MatchRank)
            .ThenByDescending(x => x.IsCommon)
            .ThenBy(x => x.SortOrder)
            .ThenBy(x => x.Text, StringComparer.OrdinalIgnoreCase)
            .ThenBy(x => x.LexemeStableKey, StringComparer.Ordinal)
            .Take(limit)
            .Select(x => new DictionarySearchResult(
                x.Text,
                x.WritingSystem,
                x.Meanings,
                x.LexemeStableKey,
                x.GraphemeStableKey,
                x.IsCommon))
            .ToArray();
        combinationStopwatch.Stop();
        _logger.LogInformation(
            "[PERF][DictionarySearch][OperationId:{OperationId}] Combination/deduplication/ranking END. ElapsedMs={ElapsedMs}, CandidateCount={CandidateCount}, ResultCount={ResultCount}",
            operationId,
            combinationStopwatch.ElapsedMilliseconds,
            candidates.Count,
            results.Length);

        return results;
    }

    /// <summary>
    /// Invokes the delegate, times it and logs the source name with its row count, returning the
    /// rows unchanged.
    /// </summary>
    private async Task<IReadOnlyList<T>> MeasureSourceAsync<T>(
        string source,
        Func<Task<IReadOnlyList<T>>> operation,
        string operationId)
    {
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        var results = await operation().ConfigureAwait(false);
        stopwatch.Stop();
        _logger.LogInformation(
            "[PERF][DictionarySearch][OperationId:{OperationId}] {Source} source search END. ElapsedMs={ElapsedMs}, ResultCount={ResultCount}",
            operationId,
            source,
            stopwatch.ElapsedMilliseconds,
            results.Count);
        return results;
    }

    /// <summary>
    /// Delegates to the grapheme repository without any coordination with the warm state.
    /// </summary>
    public Task<IReadOnlyList<WritingSystem>> GetAvailableWritingSystemsAsync(
        CancellationToken cancellationToken)
        => _graphemes.GetAvailableSearchWritingSystemsAsync(cancellationToken);

    /// <summary>
    /// Drops blank entries, trims the rest, removes case-insensitive duplicates while keeping the
    /// first casing seen, and sorts case-insensitively. For example, [" sky", "Sky", "", "ash"]
    /// becomes ["ash", "sky"].
    /// </summary>
    private static IReadOnlyList<string> UnionMeanings(IEnumerable<string> meanings) =>
        meanings.Where(x => !string.IsNullOrWhiteSpace(x))
            .Select(x => x.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
            .ToArray();

    /// <summary>
    /// Compared by value in SearchByMeaningAsync to decide whether a shared cold execution's
    /// results answer the caller.
    /// </summary>
    private sealed record SearchRequest(string SearchText, string? WritingSystemCode, int Limit);

    private enum ColdExecutionOrigin
    {
        StartupWarmUp,
        RealSearch
    }

    /// <summary>
    /// Id tells executions apart when the slot is cleared. UnderlyingCancellation is null for
    /// RealSearch executions.
    /// </summary>
    private sealed record ColdExecution(
        long Id,
        SearchRequest Request,
        ColdExecutionOrigin Origin,
        Task<IReadOnlyList<DictionarySearchResult>> Task,
        CancellationTokenSource? UnderlyingCancellation);

    /// <summary>
    /// Equals and GetHashCode use the same comparer for each element, ordinal for key and text and
    /// case-insensitive for the code, so equal keys land in the same group. Tuple element names
    /// play no part in the match.
    /// </summary>
    private sealed class LexemeIdentityComparer
        : IEqualityComparer<(string LexemeStableKey, string Text, string WritingSystemCode)>
    {
        public static LexemeIdentityComparer Instance { get; } = new();

        public bool Equals(
            (string LexemeStableKey, string Text, string WritingSystemCode) x,
            (string LexemeStableKey, string Text, string WritingSystemCode) y) =>
            StringComparer.Ordinal.Equals(x.LexemeStableKey, y.LexemeStableKey)
            && StringComparer.Ordinal.Equals(x.Text, y.Text)
            && StringComparer.OrdinalIgnoreCase.Equals(x.WritingSystemCode, y.WritingSystemCode);

        public int GetHashCode((string LexemeStableKey, string Text, string WritingSystemCode) value) =>
            HashCode.Combine(
                StringComparer.Ordinal.GetHashCode(value.LexemeStableKey),
                StringComparer.Ordinal.GetHashCode(value.Text),
                StringComparer.OrdinalIgnoreCase.GetHashCode(value.WritingSystemCode));
    }

    /// <summary>
    /// Working row during combination. Meanings, GraphemeStableKey, MatchRank and SortOrder are
    /// settable because grapheme merging updates them. LinkedGraphemeStableKeys uses the ordinal
    /// comparer when it is built from lexeme rows.
    /// </summary>
    private sealed class Candidate(
        string Text,
        WritingSystem WritingSystem,
        IReadOnlyList<string> Meanings,
        string? LexemeStableKey,
        string? GraphemeStableKey,
        bool IsCommon,
        int MatchRank,
        int SortOrder,
        HashSet<string> LinkedGraphemeStableKeys)
    {
        public string Text { get; } = Text;
        public WritingSystem WritingSystem { get; } = WritingSystem;
        public IReadOnlyList<string> Meanings { get; set; } = Meanings;
        public string? LexemeStableKey { get; } = LexemeStableKey;
        public string? GraphemeStableKey { get; set; } = GraphemeStableKey;
        public bool IsCommon { get; } = IsCommon;
        public int MatchRank { get; set; } = MatchRank;
        public int SortOrder { get; set; } = SortOrder;
        public HashSet<string> LinkedGraphemeStableKeys { get; } = LinkedGraphemeStableKeys;
    }
}
