/*
 * View model for a number-practice game. StartAsync loads the current learner, fills NumberSystems
 * from the game service for the learner's target language, selects the first system and the Mixed
 * mode, then calls LoadRound. LoadRound asks the service for a round and wraps each choice with
 * SelectAnswerAsync as its callback. An answer updates the score, marks the choices, and saves the
 * result through CompleteRoundAsync while IsSaving blocks further input. The IsLoading, IsSaving,
 * IsPaused, HasRound and HasAnswered flags decide CanAnswer, CanConfigure and whether the commands
 * are enabled. Pause cancels a pending start, and Stop also drops the round so that ResumeAsync
 * starts over.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Jallenix.Interface.Games;
using Jallenix.Interface.Learning;
using Jallenix.Models.Games;
using Microsoft.Extensions.Logging;

namespace Jallenix.ViewModels.Games;

public sealed partial class JallenixMathViewModel : ObservableObject, IGameLifecycle
{
    private readonly ICurrentLearnerService _currentLearner;
    private readonly IJallenixMathGameService _game;
    private readonly ILogger<JallenixMathViewModel> _logger;

    /// <summary>
    /// Null between rounds. SelectAnswerAsync compares it with a copy taken before its await to
    /// tell whether the round it saved is still the one on screen.
    /// </summary>
    private JallenixMathRound? _round;
    private Guid _learnerProfileId;
    /// <summary>
    /// Owned by the running StartAsync. Pause cancels and disposes it, and StartAsync's finally
    /// clears it only while it still holds its own instance.
    /// </summary>
    private CancellationTokenSource? _loadCts;
    /// <summary>
    /// Set only after a start succeeds. It lets selection changes load rounds, and it decides
    /// whether ResumeAsync has to restart.
    /// </summary>
    private bool _initialized;
    /// <summary>
    /// True while StartAsync fills the pickers, so the two selection assignments there do not each
    /// trigger LoadRound; a single LoadRound follows instead.
    /// </summary>
    private bool _configuring;

    [ObservableProperty]
    private NumeralSystem? _selectedNumberSystem;

    [ObservableProperty]
    private MathModeOption? _selectedMode;

    [ObservableProperty]
    private string _questionText;

    [ObservableProperty]
    private string _completedEquation;

    [ObservableProperty]
    private string _feedbackText;

    [ObservableProperty]
    private string _statusMessage;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ScoreText))]
    private int _answeredCount;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ScoreText))]
    private int _correctCount;

    [ObservableProperty]
    private bool _lastAnswerCorrect;

    /// <summary>
    /// The four state flags share these attributes, so a change to any of them re-raises CanAnswer
    /// and CanConfigure and re-queries both commands.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanAnswer), nameof(CanConfigure))]
    [NotifyCanExecuteChangedFor(nameof(NextQuestionCommand), nameof(RestartCommand))]
    private bool _isLoading;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanAnswer), nameof(CanConfigure))]
    [NotifyCanExecuteChangedFor(nameof(NextQuestionCommand), nameof(RestartCommand))]
    private bool _isSaving;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanAnswer), nameof(CanConfigure))]
    [NotifyCanExecuteChangedFor(nameof(NextQuestionCommand), nameof(RestartCommand))]
    private bool _isPaused;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanAnswer), nameof(CanConfigure))]
    [NotifyCanExecuteChangedFor(nameof(NextQuestionCommand), nameof(RestartCommand))]
    private bool _hasRound;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanAnswer))]
    [NotifyCanExecuteChangedFor(nameof(NextQuestionCommand))]
    private bool _hasAnswered;

    public JallenixMathViewModel(
        ICurrentLearnerService currentLearner,
        IJallenixMathGameService game,
        ILogger<JallenixMathViewModel> logger)
    {
        _currentLearner = currentLearner;
        _game = game;
        _logger = logger;
        NumberSystems = new ObservableCollection<NumeralSystem>();
        Choices = new ObservableCollection<JallenixMathChoiceViewModel>();
        // Modes[0] is Mixed, which StartAsync selects as the default.
        Modes = new[]
        {
            new MathModeOption(MathPracticeMode.Mixed, "Addition and subtraction"),
            new MathModeOption(MathPracticeMode.Addition, "Addition"),
            new MathModeOption(MathPracticeMode.Subtraction, "Subtraction")
        };
        _questionText = string.Empty;
        _completedEquation = string.Empty;
        _feedbackText = string.Empty;
        _statusMessage = string.Empty;
    }

    public ObservableCollection<NumeralSystem> NumberSystems { get; }
    public ObservableCollection<JallenixMathChoiceViewModel> Choices { get; }
    public IReadOnlyList<MathModeOption> Modes { get; }
    public string ScoreText => $"{CorrectCount} / {AnsweredCount} correct";
    public bool CanAnswer => HasRound && !HasAnswered && !IsPaused && !IsLoading && !IsSaving;
    public bool CanConfigure => HasRound && !IsPaused && !IsLoading && !IsSaving;
    /// <summary>
    /// NextQuestion stays disabled until the current round has been answered. HasAnswered's
    /// notification re-queries NextQuestionCommand when that happens.
    /// </summary>
    private bool CanAdvance => CanConfigure && HasAnswered;

    public async Task StartAsync()
    {
        // Cancels any earlier start and clears the old round before a new token is created, so an
        // overlapping start cannot keep writing.
        Stop();
        CancellationTokenSource cts = new();
        _loadCts = cts;
        CancellationToken token = cts.Token;
        IsLoading = true;
        IsPaused = false;
        StatusMessage = string.Empty;
        CorrectCount = 0;
        AnsweredCount = 0;

        try
        {
            var learner = await _currentLearner.GetCurrentAsync(token);
            // A Pause during the await cancels the token; this stops the method before it touches
            // the pickers.
            token.ThrowIfCancellationRequested();
            _learnerProfileId = learner.Id;
            var systems = _game.GetNumberSystems(learner.TargetLanguageCode);

            _configuring = true;
            try
            {
                NumberSystems.Clear();
                foreach (var system in systems)
                {
                    NumberSystems.Add(system);
                }
                // An empty list gives null here, and LoadRound then shows the "not available"
                // message instead of a round.
                SelectedNumberSystem = systems.FirstOrDefault();
                SelectedMode = Modes[0];
            }
            finally
            {
                _configuring = false;
            }

            _initialized = true;
            LoadRound();
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            return;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Jallenix Math could not start.");
            StatusMessage = "Jallenix Math could not start. Please reopen the game to try again.";
        }
        finally
        {
            // If Pause or a newer StartAsync has already replaced or cleared the source, that
            // caller owns it and the loading flag, so neither is touched here.
            if (ReferenceEquals(_loadCts, cts))
            {
                _loadCts = null;
                cts.Dispose();
                IsLoading = false;
            }
        }
    }

    /// <summary>
    /// After start, picking another system or mode loads a new round at once and discards an
    /// unanswered one; the score is kept.
    /// </summary>
    partial void OnSelectedNumberSystemChanged(NumeralSystem? value)
    {
        if (_initialized && !_configuring && !IsPaused)
        {
            LoadRound();
        }
    }

    partial void OnSelectedModeChanged(MathModeOption? value)
    {
        if (_initialized && !_configuring && !IsPaused)
        {
            LoadRound();
        }
    }

    [RelayCommand(CanExecute = nameof(CanAdvance))]
    private void NextQuestion() => LoadRound();

    [RelayCommand(CanExecute = nameof(CanConfigure))]
    private void Restart()
    {
        CorrectCount = 0;
        AnsweredCount = 0;
        LoadRound();
    }

    /// <summary>
    /// Everything is cleared first. When no system or mode is selected, HasRound stays false, which
    /// disables answering and both commands.
    /// </summary>
    private void LoadRound()
    {
        HasRound = false;
        HasAnswered = false;
        _round = null;
        Choices.Clear();
        QuestionText = string.Empty;
        CompletedEquation = string.Empty;
        FeedbackText = string.Empty;
        StatusMessage = string.Empty;

        if (SelectedNumberSystem is null || SelectedMode is null)
        {
            StatusMessage = "Number practice is not available for this language yet.";
            return;
        }

        _round = _game.CreateRound(_learnerProfileId, SelectedNumberSystem.Code, SelectedMode.Mode);
        QuestionText = _round.QuestionText;
        foreach (var choice in _round.Choices)
        {
            Choices.Add(new JallenixMathChoiceViewModel(choice, SelectAnswerAsync));
        }

        HasRound = true;
    }

    private async Task SelectAnswerAsync(JallenixMathChoiceViewModel choice)
    {
        // The Contains check ignores choice objects left over from a replaced round. CanAnswer
        // blocks a second answer and any answer while a save is running.
        if (!CanAnswer || _round is null || !Choices.Contains(choice))
        {
            return;
        }

        // Captured so that, after the await, the code can tell whether LoadRound or Stop has
        // replaced the round.
        var round = _round;
        var result = _game.CheckAnswer(round, choice.Value);

        HasAnswered = true;
        AnsweredCount++;
        if (result.IsCorrect)
        {
            CorrectCount++;
        }

        LastAnswerCorrect = result.IsCorrect;
        CompletedEquation = result.CompletedEquation;
        FeedbackText = result.IsCorrect ? "Correct!" : "Take a look at the answer:";
        foreach (var item in Choices)
        {
            // Choices are matched to the answer by value, so every choice equal to AnswerValue is
            // highlighted. Only the clicked choice can be flagged as wrong.
            item.IsCorrectAnswer = item.Value == _round.AnswerValue;
            item.IsIncorrectSelection = ReferenceEquals(item, choice) && !result.IsCorrect;
        }

        IsSaving = true;
        try
        {
            // Uses no token, so Pause does not cancel a save that is already running.
            await _game.CompleteRoundAsync(round, choice.Value, CancellationToken.None);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Jallenix Math Reading progress could not be saved.");
            if (ReferenceEquals(_round, round))
            {
                StatusMessage = "Some Reading progress could not be saved.";
            }
        }
        finally
        {
            // The flag and the error message belong to the saved round. Once another round or Stop
            // has taken its place, they are left alone.
            if (ReferenceEquals(_round, round))
            {
                IsSaving = false;
            }
        }
    }

    /// <summary>
    /// Cancels only a pending start. The round and its choices stay, so ResumeAsync can simply
    /// unpause.
    /// </summary>
    public void Pause()
    {
        IsPaused = true;
        _loadCts?.Cancel();
        _loadCts?.Dispose();
        _loadCts = null;
        IsLoading = false;
    }

    public Task ResumeAsync()
    {
        // Covers a pause during loading, or a Stop, before a start completed; in those cases the
        // whole start runs again.
        if (!_initialized)
        {
            return StartAsync();
        }

        IsPaused = false;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Clearing _initialized means the next ResumeAsync runs a full StartAsync.
    /// </summary>
    public void Stop()
    {
        Pause();
        _initialized = false;
        HasRound = false;
        HasAnswered = false;
        _round = null;
        IsSaving = false;
        Choices.Clear();
    }
}
