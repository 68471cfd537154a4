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
    ILogger<JallenixTalkViewModel> logger) : ObservableObject, IGameLifecycle
{
    private const int HistoryLength = 10;

    // For example "ja-JP", or "ja" when no region is preferred.
    private readonly string _locale = $"{pronunciation.LanguageCode}-{pronunciation.PreferredRegionCode}".TrimEnd('-');
    private readonly List<PracticeSelectionHistoryItem> _history = [];
    private SpeakingGameRound? _round;
    private Guid _learnerProfileId;
    private CancellationTokenSource? _loadCts;
    private bool _initialized;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(PlayReferenceCommand), nameof(StartRecordingCommand), nameof(StopRecordingCommand), nameof(NextCommand))]
    private SpeakingGameState _state;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(PlayReferenceCommand), nameof(StartRecordingCommand), nameof(NextCommand))]
    private bool _isPaused;

    [ObservableProperty]
    private SpeakingGameItem? _item;

    [ObservableProperty]
    private SpeakingRoundResult? _result;

    [ObservableProperty]
    private string _statusMessage = string.Empty;

    private bool CanSpeak => _round is not null && !IsPaused && State is SpeakingGameState.Ready or SpeakingGameState.Result or SpeakingGameState.RecoverableError;
    private bool CanStopRecording => State == SpeakingGameState.Recording;
    private bool CanAdvance => !IsPaused && State is SpeakingGameState.Result or SpeakingGameState.RecoverableError;

    public async Task StartAsync()
    {
        Stop();
        _history.Clear();
        await RunAsync(async token =>
        {
            _learnerProfileId = (await currentLearner.GetCurrentAsync(token)).Id;
            _initialized = true;
            await LoadItemAsync(token);
        });
    }

    [RelayCommand(CanExecute = nameof(CanAdvance))]
    private Task Next() => RunAsync(LoadItemAsync);

    [RelayCommand(CanExecute = nameof(CanSpeak))]
    private Task PlayReference() => RunAsync(token => PlayAsync(_round!, token));

    [RelayCommand(CanExecute = nameof(CanSpeak))]
    private Task StartRecording() => RunAsync(async token =>
    {
        Result = null;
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
    private Task StopRecording() => RunAsync(async token =>
    {
        var round = _round!;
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
            return;
        }

        try
        {
            // Not tied to pausing, so a correct answer already shown is still saved.
            await game.RecordCorrectAsync(_learnerProfileId, round.Item.StableKey, CancellationToken.None);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Jallenix Talk Speaking progress could not be saved.");
            // A save that ends after a newer round began posts nothing on it.
            if (ReferenceEquals(_round, round))
            {
                StatusMessage = "Some Speaking progress could not be saved.";
            }
        }
    });

    /// <summary>
    /// Picks the next item away from the recent ones, makes and analyses its reference voice and
    /// plays it.
    /// </summary>
    private async Task LoadItemAsync(CancellationToken token)
    {
        _round = null;
        Item = null;
        Result = null;
        StatusMessage = string.Empty;
        State = SpeakingGameState.LoadingItem;
        var item = await game.SelectItemAsync(_learnerProfileId, _history.ToArray(), token);
        if (item is null)
        {
            Fail("Nothing to say yet. Activate a quest to practise speaking.");
            return;
        }

        _history.Insert(0, new PracticeSelectionHistoryItem(item.StableKey, item.SelectionSkillCode));
        if (_history.Count > HistoryLength)
        {
            _history.RemoveAt(HistoryLength);
        }

        Item = item;
        State = SpeakingGameState.PreparingReference;
        var audio = await reference.GenerateAsync(item.Reading, _locale, token);
        if (audio is null)
        {
            Fail("No voice is available to say this word.");
            return;
        }

        _round = new SpeakingGameRound(item, audio, analyzer.Analyze(audio));
        await PlayAsync(_round, token);
    }

    private async Task PlayAsync(SpeakingGameRound round, CancellationToken token)
    {
        State = SpeakingGameState.PlayingReference;
        await playback.PlayAsync(round.ReferenceAudio, token);
        State = SpeakingGameState.Ready;
    }

    private void Fail(string message)
    {
        StatusMessage = message;
        State = SpeakingGameState.RecoverableError;
    }

    /// <summary>
    /// Runs a step under a token that Pause, Stop and the next step cancel; a failure is logged
    /// and left recoverable.
    /// </summary>
    private async Task RunAsync(Func<CancellationToken, Task> step)
    {
        _loadCts?.Cancel();
        _loadCts?.Dispose();
        CancellationTokenSource cts = new();
        _loadCts = cts;
        IsPaused = false;
        try
        {
            await step(cts.Token);
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Jallenix Talk could not go on.");
            Fail("Something went wrong. Please try again.");
        }
        finally
        {
            // Only the step that still owns _loadCts disposes of it; Pause or a newer step has
            // already replaced it.
            if (ReferenceEquals(_loadCts, cts))
            {
                _loadCts = null;
                cts.Dispose();
            }
        }
    }

    /// <summary>
    /// Cancels the running step and ends playback, recording and recognition; an interrupted round
    /// goes back to Ready.
    /// </summary>
    public void Pause()
    {
        IsPaused = true;
        _loadCts?.Cancel();
        _loadCts?.Dispose();
        _loadCts = null;
        playback.Stop();
        recording.Cancel();
        recognition.Cancel();
        if (_round is not null && State is SpeakingGameState.PlayingReference or SpeakingGameState.Recording or SpeakingGameState.Recognizing)
        {
            State = SpeakingGameState.Ready;
        }
    }

    /// <summary>
    /// Starts afresh after Stop, loads again when a pause cut a load short, and otherwise keeps
    /// the round.
    /// </summary>
    public Task ResumeAsync()
    {
        if (!_initialized)
        {
            return StartAsync();
        }

        IsPaused = false;
        return State is SpeakingGameState.LoadingItem or SpeakingGameState.PreparingReference ? RunAsync(LoadItemAsync) : Task.CompletedTask;
    }

    public void Stop()
    {
        Pause();
        _initialized = false;
        _round = null;
        Item = null;
        Result = null;
    }
}
