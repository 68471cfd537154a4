namespace Jallenix.Models.Content;

/// <summary>
/// The last two counts are zero and Message is null whenever a caller leaves them out.
/// </summary>
public sealed record ImportedQuestResult(
    string QuestStableKey,
    int CueCount,
    int TokenCount,
    int UniqueTokenCount,
    int MatchedLexemeCount,
    int UnmatchedTokenCount,
    int ExcludedContextDependentTokenCount = 0,
    int MatchedPhraseCount = 0,
    string? Message = null);
