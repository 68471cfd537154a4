/*
 * Runs one untimed choice round. LoadRoundAsync gets a round from the game service, either by
 * skills or for the next queued target. It then fills PromptText and Choices, restarts the clock
 * with no callback and speaks the prompt in listening rounds. A choice's callback reaches
 * SelectAsync, which sends the chosen key and the elapsed time to CompleteRoundAsync. The result
 * fills Rating and FeedbackText, and StudyCard on a miss. ClearRound resets all of these, and a
 * result that arrives after the round has changed is dropped.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Jallenix.Interface.Games;
using Jallenix.Interface.Learning;
using Jallenix.Interface.Platform.Preferences;
using Jallenix.Interface.Platform.Pronunciation;
using Jallenix.Models.Games;
using Microsoft.Extensions.Logging;

namespace Jallenix.ViewModels.Games;

/// <summary>
/// Jallenix Review: an untimed choice whose answer is rated by how long the learner took; a miss
/// shows the round's study card with the correct answer.
/// </summary>
public sealed partial class JallenixReviewViewModel(
    ICurrentLearnerService currentLearner,
    IJallenixReviewGameService game,
    IGamePreferences preferences,
    IPronunciationService pronunciation,
    TimeProvider time,
    ILogger<JallenixReviewViewModel> logger) : GameScreenViewModel(currentLearner, logger, "Jallenix Review", time)
{
    private JallenixReviewRound? _round;

    [ObservableProperty]
    private string _promptText = string.Empty;

    [ObservableProperty]
    private string _feedbackText = string.Empty;

    /// <summary>
    /// From 1 to 5; 0 until the round is answered.
    /// </summary>
    [ObservableProperty]
    private int _rating;

    /// <summary>
    /// After a miss, the round whose StudyTargetText, StudyExplanationText and PronunciationText
    /// the study card shows; otherwise null.
    /// </summary>
    [ObservableProperty]
    private JallenixReviewRound? _studyCard;

    public ObservableCollection<JallenixReviewChoiceViewModel> Choices { get; } = [];

    /// <summary>
    /// Forwards the base class's session reset to the game service.
    /// </summary>
    protected override void ResetSession() => game.ResetSession();

    protected override async Task LoadRoundAsync(CancellationToken cancellationToken)
    {
        var english = preferences.EnglishAnswersOnly;
        if (await CreateRoundAsync<JallenixReviewRound>(
                preferences,
                skills => game.CreateRoundAsync(LearnerProfileId, skills, english, cancellationToken),
                targets => game.CreateRoundAsync(LearnerProfileId, targets.Dequeue(), english, cancellationToken)) is not { } round)
        {
            return;
        }

        _round = round;
        PromptText = round.DisplayPrompt;
        foreach (var choice in round.Choices)
        {
            // The callback captures this round, so a choice from an earlier round cannot answer
            // the current one.
            Choices.Add(new JallenixReviewChoiceViewModel(choice.LearningItemStableKey, choice.DisplayText, key => SelectAsync(round, key)));
        }

        HasRound = true;
        // No tick callback is given: the clock only measures the response time that SelectAsync
        // reads.
        Clock!.Restart(null);
        if (round.SkillCode == "listening")
        {
            // Execute starts the async command without waiting for the speech to finish.
            PlayPromptCommand.Execute(null);
        }
    }

    protected override void ClearRound()
    {
        _round = null;
        Choices.Clear();
        PromptText = string.Empty;
        FeedbackText = string.Empty;
        Rating = 0;
        StudyCard = null;
    }

    [RelayCommand]
    private Task PlayPrompt() =>
        _round is { } round ? pronunciation.SpeakAsync(round.PronunciationText) : Task.CompletedTask;

    private Task SelectAsync(JallenixReviewRound round, string key)
    {
        if (!CanAnswer || !ReferenceEquals(_round, round))
        {
            return Task.CompletedTask;
        }

        // Read before SaveAsync, so time spent saving is not counted in the response time the
        // rating is based on.
        var responseTime = Clock!.Elapsed;
        return SaveAsync(async () =>
        {
            var result = await game.CompleteRoundAsync(round, key, responseTime, CancellationToken.None);
            if (!ReferenceEquals(_round, round))
            {
                return;
            }

            Rating = result.RecallRating;
            FeedbackText = result.IsCorrect ? "Correct!" : "Take a look at the answer:";
            // The round itself is the card, since it carries the study texts.
            StudyCard = result.IsCorrect ? null : round;
        }, () => ReferenceEquals(_round, round));
    }
}
