using System;
using System.Collections.Generic;

namespace Jallenix.Models.Games;

/// <summary>
/// Represents a round of Jallenix math.
/// </summary>
public sealed record JallenixMathRound(
    Guid LearnerProfileId,
    string NumeralSystemCode,
    MathOperation Operation,
    int LeftValue,
    int RightValue,
    int AnswerValue,
    string QuestionText,
    string CompletedEquation,
    IReadOnlyList<JallenixMathChoice> Choices,
    IReadOnlyList<string> LearningItemStableKeys);
