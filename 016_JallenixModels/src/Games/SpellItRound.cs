/*
 * Immutable record for one spelling round, linking a learner profile to a target item and its
 * answer.
 */
namespace Jallenix.Models.Games;

/// <summary>
/// AnswerTiles are plain strings, while KeyboardTiles pair each text with an Id.
/// </summary>
public sealed record SpellItRound(
    Guid LearnerProfileId,
    string TargetItemStableKey,
    string ItemTypeCode,
    string SkillCode,
    string AnswerText,
    string MeaningText,
    string? PronunciationText,
    string WritingSystemCode,
    IReadOnlyList<string> AnswerTiles,
    IReadOnlyList<SpellItTile> KeyboardTiles);
