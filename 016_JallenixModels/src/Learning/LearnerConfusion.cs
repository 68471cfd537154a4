/*
 * Immutable record of how often one learner, for one skill, mistakes an expected item for another
 * item.
 */
namespace Jallenix.Models.Learning;

public sealed record LearnerConfusion(
    Guid LearnerProfileId,
    LearningItemReference ExpectedItem,
    LearningItemReference ConfusedWithItem,
    string SkillCode,
    int ConfusionPercent,
    long ConfusionCount,
    long SuccessfulDiscriminationCount,
    DateTimeOffset LastUpdatedUtc);
