using System;
using System.Collections.Generic;

namespace Jallenix.Models.Games;

/// <summary>
/// Represents a round of Jallenix review.
/// </summary>
public sealed record JallenixReviewRound(
    Guid LearnerProfileId,
    string TargetItemStableKey,
    string ItemTypeCode,
    string SkillCode,
    JallenixReviewPromptDirection Direction,
    string DisplayPrompt,
    string StudyTargetText,
    string StudyExplanationText,
    string PronunciationText,
    IReadOnlyList<JallenixReviewChoice> Choices,
    decimal MasteryAwardMultiplier = 1m);
