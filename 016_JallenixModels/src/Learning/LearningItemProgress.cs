/*
 * Immutable progress of one learner on one item and skill, with correct and incorrect counts and
 * nullable last-practiced, last-correct and last-incorrect times.
 */
namespace Jallenix.Models.Learning;

public sealed record LearningItemProgress(
    Guid LearnerProfileId,
    LearningItemReference LearningItem,
    string SkillCode,
    decimal MasteryPercent,
    long CorrectCount,
    long IncorrectCount,
    DateTimeOffset? LastPracticedUtc,
    DateTimeOffset? LastCorrectUtc,
    DateTimeOffset? LastIncorrectUtc);
