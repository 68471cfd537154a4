/*
 * Runs one spelling round. LoadRoundAsync fetches a round, or shows the empty state, then shows
 * either the meaning or "Listen" and copies the round's keyboard tiles. TapTile appends each
 * tile's text to _answer. Once _answer has as many entries as round.AnswerTiles, it sends them to
 * CompleteRoundAsync and shows the verdict or the correct spelling. RemoveLastTile undoes the last
 * tap, and ClearRound empties everything between rounds.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Jallenix.Interface.Games;
using Jallenix.Interface.Learning;
using Jallenix.Interface.Platform.Pronunciation;
using Jallenix.Models.Games;
using Microsoft.Extensions.Logging;

namespace Jallenix.ViewModels.Games;

/// <summary>
/// Spell It: tapped tiles build the answer, which is submitted once it has as many tiles as the
/// correct spelling.
/// </summary>
public sealed partial class SpellItViewModel(
    ICurrentLearnerService currentLearner,
    ISpellItGameService game,
    IPronunciationService pronunciation,
    ILogger<SpellItViewModel> logger) : GameScreenViewModel(currentLearner, logger, "Spell It")
{
    /// <summary>
    /// Tile texts in tap order; AnswerText is always their concatenation.
    /// </summary>
    private readonly List<string> _answer = [];
    private SpellItRound? _round;

    [ObservableProperty]
    private string _promptText = string.Empty;

    [ObservableProperty]
    private string _answerText = string.Empty;

    [ObservableProperty]
    private string _feedbackText = string.Empty;

    public ObservableCollection<SpellItTile> Tiles { get; } = [];

    protected override void ResetSession() => game.ResetSession();

    protected override async Task LoadRoundAsync(CancellationToken cancellationToken)
    {
        var round = await game.CreateRoundAsync(LearnerProfileId, cancellationToken);
        // A null round means there is nothing to practise, so the empty state is shown instead.
        if (round is null)
        {
            ShowEmpty();
            return;
        }

        _round = round;
        var listening = round.SkillCode == "listening";
        PromptText = listening ? "Listen" : round.MeaningText;
        foreach (var tile in round.KeyboardTiles)
        {
            Tiles.Add(tile);
        }

        HasRound = true;
        if (listening)
        {
            PlayPromptCommand.Execute(null);
        }
    }

    protected override void ClearRound()
    {
        _round = null;
        _answer.Clear();
        Tiles.Clear();
        PromptText = AnswerText = FeedbackText = string.Empty;
    }

    [RelayCommand]
    private Task PlayPrompt() =>
        _round?.PronunciationText is { } text ? pronunciation.SpeakAsync(text) : Task.CompletedTask;

    [RelayCommand]
    private Task TapTile(SpellItTile tile)
    {
        // A tile of an earlier round is ignored.
        if (!CanAnswer || _round is not { } round || !round.KeyboardTiles.Contains(tile))
        {
            return Task.CompletedTask;
        }

        _answer.Add(tile.Text);
        AnswerText = string.Concat(_answer);
        // The count is in tiles, not characters. With three answer tiles the third tap submits,
        // even if a tile holds more than one character.
        if (_answer.Count < round.AnswerTiles.Count)
        {
            return Task.CompletedTask;
        }

        // The spread sends a snapshot of the taps to the service.
        return SaveAsync(async () =>
        {
            var result = await game.CompleteRoundAsync(round, [.. _answer], CancellationToken.None);
            if (ReferenceEquals(_round, round))
            {
                // Feedback is shown only if the round is still the current one.
                FeedbackText = result.IsCorrect ? "Correct!" : $"The answer is {result.CorrectSpelling}";
            }
        }, () => ReferenceEquals(_round, round));
    }

    [RelayCommand]
    private void RemoveLastTile()
    {
        // Does nothing while answers are closed or when no tile has been tapped.
        if (CanAnswer && _answer.Count > 0)
        {
            _answer.RemoveAt(_answer.Count - 1);
            AnswerText = string.Concat(_answer);
        }
    }
}
