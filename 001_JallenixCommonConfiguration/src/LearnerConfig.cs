/*
 * Learner settings: a database file name that has a default, plus target and explanation language
 * codes that default to empty.
 */
namespace Jallenix.Common.Configuration;

public sealed class LearnerConfig
{
    public string DatabaseFileName { get; init; } = "JallenixQuest.Learner.db";
    public string TargetLanguageCode { get; init; } = string.Empty;
    public string ExplanationLanguageCode { get; init; } = string.Empty;
}
