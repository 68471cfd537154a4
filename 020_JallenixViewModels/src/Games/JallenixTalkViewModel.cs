using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Jallenix.Common.Configuration;
using Jallenix.Interface.Games;
using Jallenix.Interface.Learning;
using Jallenix.Interface.Platform.Speech;
using Jallenix.Models.Games;
using Microsoft.Extensions.Logging;

namespace Jallenix.ViewModels.Games;

/// <summary>
/// Jallenix Talk: plays the reference voice for a word or phrase, records and recognises the
/// learner saying it, compares pitch and timing, and records a correct answer when the recognised
/// text says one of the item's readings.
/// </summary>
public sealed partial class JallenixTalkViewModel(
    ICurrentLearnerService currentLearner,
    ISpeakingGameService game,
    ISpeechReferenceService reference,
    ISpeechRecognitionService recognition,
    IAudioRecordingService recording,
    IAudioPlaybackService playback,
    IPronunciationAnalyzer analyzer,
    ISpeechRecognitionMatcher matcher,
    PronunciationConfig pronunciation,
    ILogger<JallenixTalkViewModel> logger) : GameScreenViewModel(currentLearner, logger, "Jallenix Talk")
{
    private const int HistoryLength = 10;
    private readonly ILogger _logger = logger;
    // For example "ja-JP", or "ja" when no region is preferred.
    private readonly string _locale = $"{pronunciation.LanguageCode}-{pronunciation.PreferredRegionCode}".TrimEnd('-');
    private readonly List<PracticeSelectionHistoryItem> _history = [];
    private SpeakingGameRound? _round;
    private CancellationTokenSource? _speechCts;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(PlayReferenceCommand), nameof(StartRecordingCommand), nameof(StopRecordingCommand))]
    private SpeakingGameState _state;

    [ObservableProperty]
    private SpeakingGameItem? _item;

    [ObservableProperty]
    private SpeakingRoundResult? _result;

    private bool CanPlay => _round is not null && State is SpeakingGameState.Ready or SpeakingGameState.Result or SpeakingGameState.RecoverableError;
    /// <summary>
    /// A round is said until it has a result; after an error it can be said again.
    /// </summary>
    private bool CanRecord => _round is not null && State is SpeakingGameState.Ready or SpeakingGameState.RecoverableError;
    private bool CanStopRecording => State == SpeakingGameState.Recording;

    protected override void ResetSession() => _history.Clear();

    /// <summary>
    /// Picks an item away from the recent ones, makes and analyses its reference voice and plays it.
    /// </summary>
    protected override async Task LoadRoundAsync(CancellationToken cancellationToken)
    {
        State = SpeakingGameState.LoadingItem;
        var item = await game.SelectItemAsync(LearnerProfileId, [.. _history], cancellationToken);
        if (item is null)
        {
            ShowEmpty();
            return;
        }

        _history.Insert(0, new PracticeSelectionHistoryItem(item.StableKey, item.SelectionSkillCode));
        if (_history.Count > HistoryLength)
        {
            _history.RemoveAt(HistoryLength);
        }

        Item = item;
        State = SpeakingGameState.PreparingReference;
        var audio = await reference.GenerateAsync(item.Reading, _locale, cancellationToken);
        if (audio is null)
        {
            Fail("No voice is available to say this word.");
            return;
        }

        _round = new SpeakingGameRound(item, audio, analyzer.Analyze(audio));
        HasRound = true;
        await PlayAsync(_round, cancellationToken);
    }

    protected override void ClearRound()
    {
        _round = null;
        Item = null;
        Result = null;
    }

    [RelayCommand(CanExecute = nameof(CanPlay))]
    private Task PlayReference() => SpeakAsync(PlayAsync);

    [RelayCommand(CanExecute = nameof(CanRecord))]
    private Task StartRecording() => SpeakAsync(async (_, token) =>
    {
        StatusMessage = string.Empty;
        if (!await recognition.IsAvailableAsync(_locale, token))
        {
            Fail("Speech recognition is not available on this device.");
            return;
        }

        await recording.StartAsync(token);
        await recognition.StartListeningAsync(_locale, token);
        State = SpeakingGameState.Recording;
    });

    [RelayCommand(CanExecute = nameof(CanStopRecording))]
    private Task StopRecording() => SpeakAsync(async (round, token) =>
    {
        State = SpeakingGameState.Recognizing;
        var recognized = await recognition.StopListeningAsync(token);
        var audio = await recording.StopAsync(token);
        token.ThrowIfCancellationRequested();
        if (!recognized.IsAvailable || audio is null)
        {
            Fail(audio is null ? "No sound came from the microphone. Please try again." : recognized.ErrorMessage ?? "Speech recognition is not available.");
            return;
        }

        State = SpeakingGameState.Analyzing;
        var comparison = analyzer.Compare(round.ReferenceAnalysis, analyzer.Analyze(audio));
        var matched = matcher.IsMatch(round.Item.AcceptedReadings, recognized);
        Result = new SpeakingRoundResult(round.Item.DisplayText, recognized.PrimaryText, matched, comparison);
        State = SpeakingGameState.Result;
        if (!matched)
        {
            HasAnswered = true;
            return;
        }

        await SaveAsync(
            () => game.RecordCorrectAsync(LearnerProfileId, round.Item.StableKey, CancellationToken.None),
            () => ReferenceEquals(_round, round));
    });

    private async Task PlayAsync(SpeakingGameRound round, CancellationToken cancellationToken)
    {
        State = SpeakingGameState.PlayingReference;
        await playback.PlayAsync(round.ReferenceAudio, cancellationToken);
        State = SpeakingGameState.Ready;
    }

    /// <summary>
    /// Shows the error; Next offers another item, and a round that has its reference can be said
    /// again.
    /// </summary>
    private void Fail(string message)
    {
        StatusMessage = message;
        State = SpeakingGameState.RecoverableError;
        HasAnswered = true;
    }

    /// <summary>
    /// Runs a step of the current round under a token that Pause, Stop and the next step cancel; a
    /// failure is logged and left recoverable.
    /// </summary>
    private async Task SpeakAsync(Func<SpeakingGameRound, CancellationToken, Task> step)
    {
        if (_round is not { } round)
        {
            return;
        }

        CancelSpeech();
        CancellationTokenSource cts = new();
        _speechCts = cts;
        try
        {
            await step(round, cts.Token);
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Jallenix Talk could not play, record or recognise speech.");
            Fail("Something went wrong. Please try again.");
        }
        finally
        {
            // Only the step that still owns _speechCts disposes of it; Pause or a newer step has
            // already done so.
            if (ReferenceEquals(_speechCts, cts))
            {
                _speechCts = null;
                cts.Dispose();
            }
        }
    }

    private void CancelSpeech()
    {
        _speechCts?.Cancel();
        _speechCts?.Dispose();
        _speechCts = null;
    }

    /// <summary>
    /// Also ends playback, recording and recognition; an interrupted round goes back to Ready.
    /// </summary>
    public override void Pause()
    {
        base.Pause();
        CancelSpeech();
        playback.Stop();
        recording.Cancel();
        recognition.Cancel();
        if (_round is not null && State is SpeakingGameState.PlayingReference or SpeakingGameState.Recording or SpeakingGameState.Recognizing)
        {
            State = SpeakingGameState.Ready;
        }
    }
}
