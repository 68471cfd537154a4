/*
 * Immutable records carry practice data: per-item candidates with mastery, optional last-practice
 * time and three sort orders, pacing settings, and introduced item keys.
 */
#nullable enable

using System;
using System.Collections.Generic;

namespace Jallenix.Models.Quests;

/// <summary>
/// LastPracticedUtc is nullable, so a candidate can exist without any recorded practice time.
/// </summary>
public sealed record PracticeCandidate(
    string QuestStableKey,
    string LearningItemStableKey,
    string SkillCode,
    decimal CurrentMastery,
    DateTimeOffset? LastPracticedUtc,
    int QuestItemSortOrder,
    int QuestSortOrder,
    int SkillSortOrder);

public sealed record QuestPracticePacing(
    int GlobalWindowSize,
    int IntroductionMasteryPercent);

public sealed record EnsurePracticeWindowResult(
    IReadOnlyList<string> NewlyIntroducedItems);
