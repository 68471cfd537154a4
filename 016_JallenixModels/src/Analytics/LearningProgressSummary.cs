namespace Jallenix.Models.Analytics;

/// <summary>
/// Represents a learning progress summary.
/// </summary>
/// <param name="CapturedUtc">
/// The date and time when the summary was captured.
/// </param>
/// <param name="AnonymousInstallationId">
/// The anonymous identifier for the installation.
/// </param>
/// <param name="TargetLanguageCode">
/// The target language being studied.
/// </param>
/// <param name="ActiveQuestCount">
/// The number of active quests.
/// </param>
/// <param name="UnlockedItemCount">
/// The number of unlocked items.
/// </param>
/// <param name="PracticedItemCount">
/// The number of practiced items.
/// </param>
/// <param name="AverageReadingMasteryPercent">
/// The average reading mastery percentage.
/// </param>
/// <param name="AverageListeningMasteryPercent">
/// The average listening mastery percentage.
/// </param>
/// <param name="PracticeAttemptCount">
/// The number of practice attempts.
/// </param>
/// <param name="ReportingPeriodStartedUtc">
/// The UTC start of the reporting period.
/// </param>
/// <param name="ReportingPeriodEndedUtc">
/// The UTC end of the reporting period.
/// </param>
public sealed record LearningProgressSummary(
    DateTimeOffset CapturedUtc,
    string AnonymousInstallationId,
    string TargetLanguageCode,
    int ActiveQuestCount,
    int UnlockedItemCount,
    int PracticedItemCount,
    decimal AverageReadingMasteryPercent,
    decimal AverageListeningMasteryPercent,
    int PracticeAttemptCount,
    DateTimeOffset ReportingPeriodStartedUtc,
    DateTimeOffset ReportingPeriodEndedUtc);
