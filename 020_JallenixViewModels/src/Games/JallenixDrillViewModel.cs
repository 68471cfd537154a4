/*
 * Runs a multi-stage drill over one fixed set of targets. LoadRoundAsync takes candidates from the
 * first practice skill that has any, turns them into targets and loads their content for the study
 * stage. FinishStudy advances the stage. Each later stage gives the same targets to that stage's
 * child screen through PlayTargetsAsync, with AdvanceAsync as the completion callback, so
 * finishing one stage starts the next until Complete. Pause and resume are passed on to whichever
 * child screen is current.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Jallenix.Interface.Data.Games;
using Jallenix.Interface.Games;
using Jallenix.Interface.Learning;
using Jallenix.Interface.Platform.Preferences;
using Jallenix.Models.Games;
using Microsoft.Extensions.Logging;

namespace Jallenix.ViewModels.Games;

/// <summary>
/// Jallenix Drill: the items of one Match round are studied, then played through Review, Fast
/// Flash, Review, Fast Flash and a final Match on the screens of those games, one stage after the
/// other, until Complete.
/// </summary>
public sealed partial class JallenixDrillViewModel(
    ICurrentLearnerService currentLearner,
    IJallenixMatchGameService match,
    IDistractorContentRepository content,
    IGamePreferences preferences,
    JallenixReviewViewModel review,
    FastFlashViewModel fastFlash,
    JallenixMatchViewModel matchScreen,
    ILogger<JallenixDrillViewModel> logger) : GameScreenViewModel(currentLearner, logger, "Jallenix Drill")
{
    private GameTestTarget[] _targets = [];

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CurrentGame))]
    private JallenixDrillStage _stage;

    public JallenixReviewViewModel Review { get; } = review;
    public FastFlashViewModel FastFlash { get; } = fastFlash;
    public JallenixMatchViewModel Match { get; } = matchScreen;
    public ObservableCollection<GameContentItem> StudyItems { get; } = [];

    /// <summary>
    /// The screen playing the current stage, or null while studying or once complete.
    /// </summary>
    public GameScreenViewModel? CurrentGame => Stage switch
    {
        JallenixDrillStage.FirstReview or JallenixDrillStage.SecondReview => Review,
        JallenixDrillStage.FirstFastFlash or JallenixDrillStage.SecondFastFlash => FastFlash,
        JallenixDrillStage.FinalMatch => Match,
        _ => null
    };

    protected override async Task LoadRoundAsync(CancellationToken cancellationToken)
    {
        var english = preferences.EnglishAnswersOnly;
        IReadOnlyList<Models.Quests.PracticeCandidate> candidates = [];
        // Skills are tried in the order PracticeSkills returns them, and the first skill with
        // candidates wins.
        foreach (var skill in PracticeSkills(preferences))
        {
            candidates = await match.SelectCandidatesAsync(LearnerProfileId, skill, english, cancellationToken);
            if (candidates.Count > 0)
            {
                break;
            }
        }

        if (candidates.Count == 0)
        {
            ShowEmpty();
            return;
        }

        _targets = [.. candidates.Select(candidate => new GameTestTarget(candidate.LearningItemStableKey, candidate.SkillCode, candidate.QuestStableKey, 1m))];
        // Every target key must come back from the content repository, because the indexer below
        // throws for a missing key. Study items follow candidate order.
        var items = (await content.GetItemsAsync([.. _targets.Select(target => target.LearningItemStableKey)], cancellationToken))
            .ToDictionary(item => item.StableKey, StringComparer.Ordinal);
        foreach (var target in _targets)
        {
            StudyItems.Add(items[target.LearningItemStableKey]);
        }

        HasRound = true;
    }

    protected override void ClearRound()
    {
        // All three child screens are stopped, since any of them may be mid-stage when the round
        // is cleared.
        Review.Stop();
        FastFlash.Stop();
        Match.Stop();
        StudyItems.Clear();
        Stage = JallenixDrillStage.Study;
    }

    /// <summary>
    /// Ends the study stage and starts the first Review.
    /// </summary>
    [RelayCommand]
    private Task FinishStudy() =>
        HasRound && Stage == JallenixDrillStage.Study && !IsPaused ? AdvanceAsync() : Task.CompletedTask;

    private Task AdvanceAsync()
    {
        // Stage++ moves to the next enum value, so the enum's declared order is the drill's stage
        // order. CurrentGame is non-null for the five game stages.
        Stage++;
        return Stage == JallenixDrillStage.Complete
            ? Task.CompletedTask
            : CurrentGame!.PlayTargetsAsync(LearnerProfileId, _targets, AdvanceAsync);
    }

    public override void Pause()
    {
        base.Pause();
        // The child screen is paused after the base screen.
        CurrentGame?.Pause();
    }

    /// <summary>
    /// Both resume together only while a child screen is active and a round is loaded.
    /// </summary>
    public override Task ResumeAsync() =>
        CurrentGame is { } game && HasRound ? Task.WhenAll(base.ResumeAsync(), game.ResumeAsync()) : base.ResumeAsync();
}
