/*
 * Immutable record of one answer by a learner; SelectedItem may be null, and CorrectMasteryAward
 * defaults to 5 when omitted.
 */
namespace Jallenix.Models.Learning;

public sealed record LearningEvidence(
    Guid LearnerProfileId,
    LearningItemReference ExpectedItem,
    string SkillCode,
    bool IsCorrect,
    LearningItemReference? SelectedItem,
    IReadOnlyList<LearningItemReference> PresentedAlternatives,
    decimal CorrectMasteryAward = 5m);
