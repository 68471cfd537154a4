/*
 * Runs one timed matching round. LoadRoundAsync gets the round from the game service, builds a
 * tile per item in each column in the round's orders and restarts the clock, whose callback counts
 * SecondsRemaining down. A tap pair from opposite columns goes through SelectAsync to
 * RecordAttemptAsync; the change is added to Score, and both tiles are marked matched on success.
 * CompleteAsync runs when every testing tile is matched or the countdown reaches zero, and hands
 * the kept attempts to CompleteRoundAsync. After every await the code checks that _round is still
 * the same round, so a late reply for a cleared round changes nothing.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Jallenix.Interface.Games;
using Jallenix.Interface.Learning;
using Jallenix.Interface.Platform.Preferences;
using Jallenix.Interface.Platform.Pronunciation;
using Jallenix.Models.Games;
using Microsoft.Extensions.Logging;

namespace Jallenix.ViewModels.Games;

/// <summary>
/// Jallenix Match: a tap in each column makes one scored pair attempt; the round's attempts are
/// recorded once every pair is matched or the time is up.
/// </summary>
public sealed partial class JallenixMatchViewModel(
    ICurrentLearnerService currentLearner,
    IJallenixMatchGameService game,
    IGamePreferences preferences,
    IPronunciationService pronunciation,
    TimeProvider time,
    ILogger<JallenixMatchViewModel> logger) : GameScreenViewModel(currentLearner, logger, "Jallenix Match", time)
{
    /// <summary>
    /// Attempts the service accepted for the current round, in tap order. CompleteAsync sends a
    /// copy, and ClearRound empties the list.
    /// </summary>
    private readonly List<JallenixMatchRecordedAttempt> _attempts = [];
    private JallenixMatchRound? _round;
    /// <summary>
    /// The tile waiting for a partner from the other column, or null when nothing is selected.
    /// </summary>
    private JallenixMatchChoiceViewModel? _selected;

    [ObservableProperty]
    private int _secondsRemaining;

    /// <summary>
    /// The round's net mastery change so far: pair awards less 5 per miss.
    /// </summary>
    [ObservableProperty]
    private decimal _score;

    [ObservableProperty]
    private string _feedbackText = string.Empty;

    public ObservableCollection<JallenixMatchChoiceViewModel> TestingTiles { get; } = [];
    public ObservableCollection<JallenixMatchChoiceViewModel> DefinitionTiles { get; } = [];

    protected override async Task LoadRoundAsync(CancellationToken cancellationToken)
    {
        // Read once, so both round factories below use the same setting.
        var english = preferences.EnglishAnswersOnly;
        if (await CreateRoundAsync<JallenixMatchRound>(
                preferences,
                skills => game.CreateRoundAsync(LearnerProfileId, skills, english, cancellationToken),
                // One round takes every target.
                targets =>
                {
                    // Copies the targets before Clear empties the collection that was passed in,
                    // so the service still gets every target.
                    GameTestTarget[] all = [.. targets];
                    targets.Clear();
                    return game.CreateRoundAsync(LearnerProfileId, all, english, cancellationToken);
                }) is not { } round)
        {
            return;
        }

        _round = round;
        // Keyed ordinally by stable key. ToDictionary throws if two items share a key, and the
        // lookups below throw if an order names a key that is not among the items.
        var items = round.Items.ToDictionary(item => item.LearningItemStableKey, StringComparer.Ordinal);
        var listening = round.SkillCode == "listening";
        foreach (var key in round.TestingItemOrder)
        {
            // Each callback captures this round, so SelectAsync can drop taps on tiles of a round
            // that has since been replaced.
            TestingTiles.Add(new(key, items[key].TestingText, items[key].PronunciationText, true, listening, tile => SelectAsync(round, tile)));
        }

        foreach (var key in round.DefinitionItemOrder)
        {
            DefinitionTiles.Add(new(key, items[key].DefinitionText, items[key].PronunciationText, false, false, tile => SelectAsync(round, tile)));
        }

        // Set to the full duration before the clock starts, so the first tick counts down from it.
        SecondsRemaining = round.DurationSeconds;
        HasRound = true;
        Clock!.Restart(() => TickAsync(round));
    }

    protected override void ClearRound()
    {
        _round = null;
        _selected = null;
        _attempts.Clear();
        TestingTiles.Clear();
        DefinitionTiles.Clear();
        Score = 0;
        FeedbackText = string.Empty;
    }

    private Task TickAsync(JallenixMatchRound round)
    {
        // Truncates the elapsed seconds and floors the result at zero. For example, a 60 s round
        // at 59.7 s gives 60 − 59 = 1; at 60.2 s it gives 0, and the round completes.
        SecondsRemaining = Math.Max(0, round.DurationSeconds - (int)Clock!.Elapsed.TotalSeconds);
        return SecondsRemaining == 0 ? CompleteAsync(round) : Task.CompletedTask;
    }

    /// <summary>
    /// A first tap, or a second in the same column, selects the tile; a tap in the other column
    /// tries the pair.
    /// </summary>
    private async Task SelectAsync(JallenixMatchRound round, JallenixMatchChoiceViewModel tile)
    {
        // Ignores taps while answers are closed, or when they come from an earlier round's tile.
        if (!CanAnswer || !ReferenceEquals(_round, round))
        {
            return;
        }

        if (tile.IsListeningPrompt)
        {
            // Speech is not awaited, so the tap goes on at once; the discarded task's failure is
            // not observed here.
            _ = pronunciation.SpeakAsync(tile.PronunciationText);
        }

        // No selection, or a tap in the same column: the new tile replaces the selection. Tapping
        // testing A and then testing B leaves only B selected.
        if (_selected is null || _selected.IsTestingItem == tile.IsTestingItem)
        {
            _selected?.IsSelected = false;
            _selected = tile;
            tile.IsSelected = true;
            return;
        }

        // Orders the pair the same way whichever column was tapped first.
        var (testing, definition) = tile.IsTestingItem ? (tile, _selected) : (_selected, tile);
        // Cleared before the await, so taps made while the attempt is being recorded start a fresh
        // selection.
        _selected = null;
        testing.IsSelected = definition.IsSelected = false;
        // Unmatched testing tiles before this attempt. With 8 tiles and 3 matched, this is 5; the
        // same number is stored with the attempt.
        var unmatched = TestingTiles.Count(item => !item.IsMatched);
        var result = await game.RecordAttemptAsync(round, testing.StableKey, definition.StableKey, unmatched, CancellationToken.None);
        // If the round was replaced or answering closed during the call, the result is dropped and
        // the attempt is not kept.
        if (!ReferenceEquals(_round, round) || !CanAnswer)
        {
            return;
        }

        _attempts.Add(new(testing.StableKey, definition.StableKey, unmatched));
        Score += result.MasteryChange;
        testing.IsMatched = definition.IsMatched = result.IsCorrect;
        // Only the testing column is checked, since every match marks one tile in each column.
        if (TestingTiles.All(item => item.IsMatched))
        {
            await CompleteAsync(round);
        }
    }

    private Task CompleteAsync(JallenixMatchRound round)
    {
        if (!CanAnswer || !ReferenceEquals(_round, round))
        {
            return Task.CompletedTask;
        }

        // SaveAsync gets the saving work and a predicate telling whether this round is still
        // current.
        return SaveAsync(async () =>
        {
            // The spread passes a snapshot of the attempts, not the live list.
            var total = await game.CompleteRoundAsync(round, [.. _attempts], false, CancellationToken.None);
            if (!ReferenceEquals(_round, round))
            {
                return;
            }

            // Replaces the running sum with the service's total for the round.
            Score = total;
            // Reached by a full match or by the timer, and the wording tells these apart.
            FeedbackText = TestingTiles.All(item => item.IsMatched) ? "All matched!" : "Time's up!";
        }, () => ReferenceEquals(_round, round));
    }
}
