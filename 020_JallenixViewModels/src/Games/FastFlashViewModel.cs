/*
 * Runs Fast Flash rounds on the shared game screen. LoadRoundAsync gets a round from the game
 * service, creates choice view models and restarts the base clock with TickAsync as its callback.
 * Each tick asks the service which choices are still visible at the elapsed time and counts the
 * seconds down; at zero the round completes unanswered. Both a pick and a timeout go through
 * CompleteAsync, which saves through the base SaveAsync. If the round is still the current one, it
 * then adds the score and shows only the correct choice. _round is compared by reference at each
 * step, so results from a replaced round are dropped.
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
/// Fast Flash: wrong choices disappear as the round's time runs; an answer or the timeout ends the
/// round, which then shows only the correct choice and adds its score.
/// </summary>
public sealed partial class FastFlashViewModel(
    ICurrentLearnerService currentLearner,
    IFastFlashGameService game,
    IGamePreferences preferences,
    IPronunciationService pronunciation,
    TimeProvider time,
    ILogger<FastFlashViewModel> logger) : GameScreenViewModel(currentLearner, logger, "Fast Flash", time)
{
    private FastFlashRound? _round;

    [ObservableProperty]
    private string _promptText = string.Empty;

    [ObservableProperty]
    private int _secondsRemaining;

    [ObservableProperty]
    private int _score;

    [ObservableProperty]
    private string _feedbackText = string.Empty;

    public ObservableCollection<FastFlashChoiceViewModel> Choices { get; } = [];

    protected override void ResetSession()
    {
        game.ResetSession();
        Score = 0;
    }

    protected override async Task LoadRoundAsync(CancellationToken cancellationToken)
    {
        var english = preferences.EnglishAnswersOnly;
        // The base class chooses between the two factories: one builds a round from skills, the
        // other from the next queued target. A null round means nothing was loaded.
        if (await CreateRoundAsync<FastFlashRound>(
                preferences,
                skills => game.CreateRoundAsync(LearnerProfileId, skills, english, cancellationToken),
                targets => game.CreateRoundAsync(LearnerProfileId, targets.Dequeue(), english, cancellationToken)) is not { } round)
        {
            return;
        }

        _round = round;
        // Only the exact skill code "listening" counts as a listening round.
        var listening = round.SkillCode == "listening";
        // A listening round is heard, so its written prompt stays hidden.
        PromptText = listening ? "Listen" : round.PromptText;
        SecondsRemaining = round.DurationSeconds;
        foreach (var choice in round.Choices)
        {
            Choices.Add(new FastFlashChoiceViewModel(choice.LearningItemStableKey, choice.DisplayText, key => SelectAsync(round, key)));
        }

        HasRound = true;
        // The clock restarts only after the choices and HasRound are set, so the first tick sees a
        // full round.
        Clock!.Restart(TickAsync);
        if (listening)
        {
            // Playback starts after the clock, so listening time counts against the round.
            PlayPromptCommand.Execute(null);
        }
    }

    protected override void ClearRound()
    {
        _round = null;
        Choices.Clear();
        PromptText = string.Empty;
        FeedbackText = string.Empty;
    }

    [RelayCommand]
    private Task PlayPrompt() =>
        _round?.PronunciationText is { } text ? pronunciation.SpeakAsync(text) : Task.CompletedTask;

    /// <summary>
    /// Hides the wrong choices that the round's running time has eliminated and, once the time is
    /// up, ends the round unanswered.
    /// </summary>
    public Task TickAsync()
    {
        if (_round is not { } round || !CanAnswer)
        {
            return Task.CompletedTask;
        }

        var elapsed = Clock!.Elapsed;
        var visible = game.GetVisibleChoices(round, elapsed).Select(choice => choice.LearningItemStableKey).ToHashSet(StringComparer.Ordinal);
        foreach (var choice in Choices)
        {
            choice.IsVisible = visible.Contains(choice.StableKey);
        }

        // Elapsed seconds are truncated. With a 10-second round, 3.7 s elapsed shows 7 remaining;
        // at 10.2 s the count is 0 and the round completes unanswered.
        SecondsRemaining = Math.Max(0, round.DurationSeconds - (int)elapsed.TotalSeconds);
        return SecondsRemaining == 0 ? CompleteAsync(round, null) : Task.CompletedTask;
    }

    /// <summary>
    /// Keys are compared ordinally.
    /// </summary>
    private Task SelectAsync(FastFlashRound round, string key) =>
        // A hidden choice cannot be picked.
        Choices.Any(choice => choice.StableKey == key && choice.IsVisible) ? CompleteAsync(round, key) : Task.CompletedTask;

    private Task CompleteAsync(FastFlashRound round, string? key)
    {
        // Stops a second completion, for example a pick and a timeout in the same moment, and
        // ignores calls for a round that has been replaced.
        if (!CanAnswer || !ReferenceEquals(_round, round))
        {
            return Task.CompletedTask;
        }

        // Elapsed time is taken before saving, so the result uses the moment of the pick or
        // timeout. The last argument lets the base check that the round is still current.
        var elapsed = Clock!.Elapsed;
        return SaveAsync(async () =>
        {
            // Completion is not tied to a screen token, so an answer is recorded even if loading
            // is cancelled.
            var result = await game.CompleteRoundAsync(round, key, elapsed, CancellationToken.None);
            // The round may have been replaced while the save was awaited.
            if (!ReferenceEquals(_round, round))
            {
                return;
            }

            Score += result.Score;
            FeedbackText = result.IsCorrect ? $"Correct! +{result.Score}" : key is null ? "Time's up!" : "Not this one.";
            foreach (var choice in Choices)
            {
                choice.IsVisible = choice.StableKey == result.CorrectItemStableKey;
            }
        }, () => ReferenceEquals(_round, round));
    }
}
