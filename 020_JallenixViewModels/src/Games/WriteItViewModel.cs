using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Jallenix.Interface.Games;
using Jallenix.Interface.Learning;
using Jallenix.Models.Games;
using Microsoft.Extensions.Logging;

namespace Jallenix.ViewModels.Games;

/// <summary>
/// Write It: one of the learner's writing characters with its strokes in order; tracing the last
/// stroke offers the next character.
/// </summary>
public sealed partial class WriteItViewModel(
    ICurrentLearnerService currentLearner,
    IWriteItGameService game,
    ILogger<WriteItViewModel> logger) : GameScreenViewModel(currentLearner, logger, "Write It")
{
    /// <summary>
    /// The character shown, with its Text, PromptText and PronunciationText.
    /// </summary>
    [ObservableProperty]
    private WriteItRound? _round;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CurrentStroke))]
    private int _tracedCount;

    public ObservableCollection<WriteItStroke> Strokes { get; } = [];

    /// <summary>
    /// The stroke to trace next, or null once all are traced.
    /// </summary>
    public WriteItStroke? CurrentStroke => TracedCount < Strokes.Count ? Strokes[TracedCount] : null;

    protected override void ResetSession() => game.ResetSession();

    protected override async Task LoadRoundAsync(CancellationToken cancellationToken)
    {
        var round = await game.CreateRoundAsync(LearnerProfileId, cancellationToken);
        if (round is null)
        {
            ShowEmpty("Nothing to write yet. Choose Writing for a quest to play.");
            return;
        }

        Round = round;
        foreach (var stroke in round.Strokes.OrderBy(stroke => stroke.Order))
        {
            Strokes.Add(stroke);
        }

        HasRound = true;
        OnPropertyChanged(nameof(CurrentStroke));
    }

    protected override void ClearRound()
    {
        Round = null;
        Strokes.Clear();
        TracedCount = 0;
    }

    /// <summary>
    /// Marks the current stroke traced; after the last one, Next is offered.
    /// </summary>
    [RelayCommand]
    private void TraceStroke()
    {
        if (CanAnswer && CurrentStroke is not null && ++TracedCount == Strokes.Count)
        {
            HasAnswered = true;
        }
    }
}
