using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Jallenix.Interface.Games;
using Jallenix.Interface.Learning;
using Jallenix.Interface.Platform.Preferences;
using Jallenix.Models.Games;
using Microsoft.Extensions.Logging;

namespace Jallenix.ViewModels.Games;

/// <summary>
/// The lifecycle the game screens share, in JallenixMathViewModel's shape: StartAsync resets the
/// session and loads a round under a token that Pause and Stop cancel; saves run uncancelled and a
/// stale one leaves the current round alone. Given targets, the screen plays them in order and
/// Next after the last runs the caller's completion. A timed screen's Clock stops while
/// paused and once the round is answered.
/// </summary>
public abstract partial class GameScreenViewModel(
    ICurrentLearnerService currentLearner,
    ILogger logger,
    string gameName,
    TimeProvider? time = null) : ObservableObject, IGameLifecycle
{
    private CancellationTokenSource? _loadCts;
    private bool _initialized;
    private Func<Task>? _targetsCompleted;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanAnswer))]
    [NotifyCanExecuteChangedFor(nameof(NextCommand))]
    private bool _isLoading;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanAnswer))]
    [NotifyCanExecuteChangedFor(nameof(NextCommand))]
    private bool _isSaving;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanAnswer))]
    private bool _isPaused;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanAnswer))]
    private bool _hasRound;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanAnswer))]
    [NotifyCanExecuteChangedFor(nameof(NextCommand))]
    private bool _hasAnswered;

    /// <summary>
    /// True when the learner has nothing this game can practise, such as no active quest.
    /// </summary>
    [ObservableProperty]
    private bool _isEmpty;

    [ObservableProperty]
    private string _statusMessage = string.Empty;

    public bool CanAnswer => HasRound && !HasAnswered && !IsPaused && !IsLoading && !IsSaving;
    protected Guid LearnerProfileId { get; private set; }
    protected GameClock? Clock { get; } = time is null ? null : new GameClock(time);
    /// <summary>
    /// The targets still to play, or null when rounds come from the learner's quests.
    /// </summary>
    protected Queue<GameTestTarget>? Targets { get; private set; }

    public async Task StartAsync()
    {
        Stop();
        await LoadAsync(async ct =>
        {
            LearnerProfileId = (await currentLearner.GetCurrentAsync(ct)).Id;
            _initialized = true;
            ResetSession();
            await LoadRoundAsync(ct);
        });
    }

    /// <summary>
    /// Plays the given targets for the learner, one round per target, in a fresh session; Next
    /// after the last runs completed.
    /// </summary>
    public Task PlayTargetsAsync(Guid learnerProfileId, IEnumerable<GameTestTarget> targets, Func<Task> completed)
    {
        Stop();
        _initialized = true;
        LearnerProfileId = learnerProfileId;
        Targets = new Queue<GameTestTarget>(targets);
        _targetsCompleted = completed;
        ResetSession();
        return LoadAsync(LoadRoundAsync);
    }

    [RelayCommand(CanExecute = nameof(CanAdvance))]
    private Task Next()
    {
        return Targets is { Count: 0 } ? _targetsCompleted!() : LoadAsync(LoadRoundAsync);
    }

    private bool CanAdvance() => HasAnswered && !IsSaving && !IsLoading;

    /// <summary>
    /// Starts a fresh session of the game service, for a screen whose service keeps one.
    /// </summary>
    protected virtual void ResetSession()
    {
    }

    /// <summary>
    /// Builds the next round, from Targets when given; leaves HasRound false when there is none.
    /// </summary>
    protected abstract Task LoadRoundAsync(CancellationToken cancellationToken);

    protected abstract void ClearRound();

    /// <summary>
    /// The practised skills that the preferences turn on, of reading and listening.
    /// </summary>
    protected static IReadOnlyCollection<string> PracticeSkills(IGamePreferences preferences) =>
        [.. new[] { ("reading", preferences.PracticeReading), ("listening", preferences.PracticeListening) }
            .Where(skill => skill.Item2).Select(skill => skill.Item1)];

    /// <summary>
    /// Shows the "nothing to practise" state; while playing targets, Next skips to the next one.
    /// </summary>
    protected void ShowEmpty(string message = "Nothing to practise yet. Activate a quest to play.")
    {
        if (Targets is not null)
        {
            HasAnswered = true;
            return;
        }

        IsEmpty = true;
        StatusMessage = message;
    }

    /// <summary>
    /// The next round: from the next targets when playing targets, else for the skills the
    /// preferences turn on; null after showing why there is none.
    /// </summary>
    protected async Task<TRound?> CreateRoundAsync<TRound>(
        IGamePreferences preferences,
        Func<IReadOnlyCollection<string>, Task<TRound?>> forSkills,
        Func<Queue<GameTestTarget>, Task<TRound?>> forTargets)
        where TRound : class
    {
        var skills = PracticeSkills(preferences);
        if (Targets is null && skills.Count == 0)
        {
            ShowEmpty("Turn on Reading or Listening in the game settings to play.");
            return null;
        }

        var round = Targets is null ? await forSkills(skills) : Targets.Count == 0 ? null : await forTargets(Targets);
        if (round is null)
        {
            ShowEmpty();
        }

        return round;
    }

    private async Task LoadAsync(Func<CancellationToken, Task> load)
    {
        CancelLoad();
        CancellationTokenSource cts = new();
        _loadCts = cts;
        IsLoading = true;
        IsPaused = false;
        IsEmpty = false;
        HasRound = false;
        HasAnswered = false;
        StatusMessage = string.Empty;
        Clock?.Stop();
        ClearRound();
        try
        {
            await load(cts.Token);
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "{Game} could not load a round.", gameName);
            StatusMessage = $"{gameName} could not start. Please reopen the game to try again.";
        }
        finally
        {
            // Only the load that still owns _loadCts cleans up; Pause or a newer load reset it.
            if (ReferenceEquals(_loadCts, cts))
            {
                _loadCts = null;
                cts.Dispose();
                IsLoading = false;
            }
        }
    }

    /// <summary>
    /// Marks the round answered and runs its save uncancelled; a failed save is logged and shown
    /// while the round is still current.
    /// </summary>
    protected async Task SaveAsync(Func<Task> save, Func<bool> isCurrent)
    {
        Clock?.Stop();
        HasAnswered = true;
        IsSaving = true;
        try
        {
            await save();
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "{Game} progress could not be saved.", gameName);
            if (isCurrent())
            {
                StatusMessage = "Some progress could not be saved.";
            }
        }
        finally
        {
            if (isCurrent())
            {
                IsSaving = false;
            }
        }
    }

    private void CancelLoad()
    {
        _loadCts?.Cancel();
        _loadCts?.Dispose();
        _loadCts = null;
    }

    public virtual void Pause()
    {
        IsPaused = true;
        Clock?.Stop();
        CancelLoad();
        IsLoading = false;
    }

    public virtual Task ResumeAsync()
    {
        if (!_initialized)
        {
            return StartAsync();
        }

        IsPaused = false;
        if (HasRound && !HasAnswered)
        {
            Clock?.Resume();
        }

        // A load that Pause cancelled is run again.
        return HasRound || HasAnswered || IsEmpty ? Task.CompletedTask : LoadAsync(LoadRoundAsync);
    }

    public void Stop()
    {
        Pause();
        _initialized = false;
        Targets = null;
        HasRound = false;
        HasAnswered = false;
        IsSaving = false;
        ClearRound();
    }
}
