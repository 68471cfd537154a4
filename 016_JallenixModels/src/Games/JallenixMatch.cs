/*
 * Immutable data for a matching game: items pair testing text with definition text by a stable
 * key, and a round bundles a learner's items with separate TestingItemOrder and
 * DefinitionItemOrder lists, a duration and a mastery multiplier that defaults to 1.0. Attempt
 * results and recorded attempts describe single pairings, and the completion event reports which
 * keys were answered incorrectly.
 */
using System;
using System.Collections.Generic;

namespace Jallenix.Models.Games;

/// <summary>
/// One definition or testing candidate for Jallenix-Match.
/// </summary>
public sealed record JallenixMatchItem(
    string LearningItemStableKey,
    string TestingText,
    string DefinitionText,
    string PronunciationText);

/// <summary>
/// One learner-specific Jallenix-Match execution.
/// </summary>
public sealed record JallenixMatchRound(
    Guid LearnerProfileId,
    IReadOnlyList<JallenixMatchItem> Items,
    IReadOnlyList<string> TestingItemOrder,
    IReadOnlyList<string> DefinitionItemOrder,
    int DurationSeconds,
    string SkillCode,
    decimal MasteryAwardMultiplier = 1.0m);

/// <summary>
/// Result of one match attempt.
/// </summary>
public sealed record JallenixMatchAttemptResult(
    bool IsCorrect,
    decimal MasteryChange);

/// <summary>
/// Records which testing key and definition key were paired in one attempt, along with an unmatched
/// item count.
/// </summary>
public sealed record JallenixMatchRecordedAttempt(
    string TestingItemStableKey,
    string DefinitionItemStableKey,
    int UnmatchedItemCount);

public sealed class JallenixMatchRoundCompleted : EventArgs
{
    /// <summary>
    /// The list reference is stored as given, so later changes to a mutable list passed in show
    /// through this property.
    /// </summary>
    public JallenixMatchRoundCompleted(IReadOnlyList<string> incorrectAnswerStableKeys)
        => IncorrectAnswerStableKeys = incorrectAnswerStableKeys;

    public IReadOnlyList<string> IncorrectAnswerStableKeys { get; }
}
