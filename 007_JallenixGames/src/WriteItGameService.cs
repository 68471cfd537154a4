/*
 * Chooses the next character to trace by ranking writing candidates from the practice provider
 * itself, without the selector. It returns the first candidate that has traceable grapheme
 * content. A per-instance recent list, capped at twelve and emptied by ResetSession, moves
 * recently shown items to the back of the ranking.
 */
using Jallenix.Interface.Data.Games;
using Jallenix.Interface.Games;
using Jallenix.Models.Games;

namespace Jallenix.Games;

public sealed class WriteItGameService : IWriteItGameService
{
    private const int CandidatePoolSize = 100, RecentHistoryLimit = 12;
    private readonly IPracticeProvider _practice;
    private readonly IWritingGameContentRepository _content;
    private readonly List<PracticeSelectionHistoryItem> _recent = new();
    public WriteItGameService(IPracticeProvider practice, IWritingGameContentRepository content) { _practice=practice; _content=content; }
    public void ResetSession() => _recent.Clear();
    public async Task<WriteItRound?> CreateRoundAsync(Guid learnerProfileId, CancellationToken cancellationToken)
    {
        if (learnerProfileId == Guid.Empty) throw new ArgumentException(@"Learner profile ID is required.",nameof(learnerProfileId));
        var candidates=await _practice.GetCandidatesAsync(learnerProfileId,new[]{"writing"},CandidatePoolSize,cancellationToken);
        var recentKeys=_recent.Select(item=>item.LearningItemStableKey).ToHashSet(StringComparer.Ordinal);
        // Candidates not shown recently come first (false before true), then lowest mastery, then
        // oldest practice, with never-practiced items first through MinValue. The key breaks any
        // remaining tie, so the order is stable.
        var ranked=candidates.OrderBy(candidate=>recentKeys.Contains(candidate.LearningItemStableKey)).ThenBy(candidate=>candidate.CurrentMastery).ThenBy(candidate=>candidate.LastPracticedUtc??DateTimeOffset.MinValue).ThenBy(candidate=>candidate.LearningItemStableKey,StringComparer.Ordinal).ToArray();
        foreach(var candidate in ranked)
        {
            // Checked on each pass because the loop may await many content lookups.
            cancellationToken.ThrowIfCancellationRequested();
            var round=await _content.GetTraceableGraphemeAsync(candidate.LearningItemStableKey,cancellationToken);
            // Candidates without traceable content are skipped. If no candidate has any, null is
            // returned.
            if(round is null) continue;
            // Records the key taken from the returned round, not the one from the candidate.
            _recent.Insert(0,new PracticeSelectionHistoryItem(round.LearningItemStableKey,"writing"));
            if(_recent.Count>RecentHistoryLimit)_recent.RemoveRange(RecentHistoryLimit,_recent.Count-RecentHistoryLimit);
            return round;
        }
        return null;
    }
}
