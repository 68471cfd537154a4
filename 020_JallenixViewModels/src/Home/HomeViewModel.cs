/*
 * Loads whether the current learner has any active quests and exposes that result, a loading flag
 * and an error message as observable state for a home screen. RefreshAsync first resolves the
 * learner and then asks the quest service using that learner's id, so the two calls always run in
 * that order.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Jallenix.Interface.Learning;
using Jallenix.Interface.Quests;
using Microsoft.Extensions.Logging;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Jallenix.ViewModels.Home;

public partial class HomeViewModel : ObservableObject
{
    private readonly ICurrentLearnerService _currentLearner;
    private readonly IQuestService _quests;
    private readonly ILogger<HomeViewModel> _logger;

    [ObservableProperty]
    private bool _isLearningAvailable;

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private string? _errorMessage;

    public HomeViewModel(
        ICurrentLearnerService currentLearner,
        IQuestService quests,
        ILogger<HomeViewModel> logger)
    {
        _currentLearner = currentLearner;
        _quests = quests;
        _logger = logger;
    }

    public async Task RefreshAsync(
        CancellationToken cancellationToken = default)
    {
        // Reset before loading, so a failed or cancelled refresh leaves learning shown as
        // unavailable instead of keeping a stale true from an earlier refresh.
        IsLearningAvailable = false;
        IsLoading = true;
        ErrorMessage = null;

        try
        {
            var learner = await _currentLearner.GetCurrentAsync(
                cancellationToken);
            IsLearningAvailable =
                await _quests.HasActiveQuestsAsync(
                    learner.Id,
                    cancellationToken);
        }
        catch (OperationCanceledException)
            when (cancellationToken.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            // Cancellation requested through the caller's token is swallowed above with no
            // message. Any other failure is logged and reported here, including a cancellation not
            // tied to that token.
            _logger.LogError(
                exception,
                "Home Quest state could not be loaded.");
            ErrorMessage =
                "Learning availability could not be loaded.";
        }
        finally
        {
            IsLoading = false;
        }
    }
}
