/*
 * Drill stages in declared order, from Study through Complete last.
 */
namespace Jallenix.Models.Games;

public enum JallenixDrillStage
{
    Study,
    FirstReview,
    FirstFastFlash,
    SecondReview,
    SecondFastFlash,
    FinalMatch,
    Complete
}
