/*
 * Read-only display data for one skill's mastery bar and tooltip.
 */
namespace Jallenix.ViewModels.Quests;

public sealed record QuestSkillProgressViewModel(
    string DisplayName,
    double MasteredRatio,
    string MasteredText,
    string MasteryToolTip);
