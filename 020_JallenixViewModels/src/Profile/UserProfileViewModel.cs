/*
 * Runs three learner-data operations for a profile screen: exporting a backup, restoring one, and
 * clearing the current learner's recorded confusions. Each outcome is reported through a shared
 * StatusMessage and HasError pair. Each operation sets its own busy flag at the start and clears
 * it in finally. The export command's can-execute check reads all three flags, so every change is
 * followed by NotifyCanExecuteChanged to make bound controls re-query it. Restore and clear return
 * whether they succeeded, while export is reachable only through its command.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Jallenix.Interface.Data.Learning;
using Jallenix.Interface.Learning;
using Jallenix.Interface.Platform.Storage;
using Microsoft.Extensions.Logging;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Jallenix.ViewModels.Profile;

public partial class UserProfileViewModel : ObservableObject
{
    private readonly ILearnerBackupExporter _backupExporter;
    private readonly ILearnerBackupRestorer _backupRestorer;
    private readonly ILearnerProgressRepository _progress;
    private readonly ICurrentLearnerService _currentLearner;
    private readonly ILogger<UserProfileViewModel> _logger;

    [ObservableProperty]
    private bool _isExporting;

    [ObservableProperty]
    private bool _isRestoring;

    [ObservableProperty]
    private bool _isClearingConfusions;

    [ObservableProperty]
    private string? _statusMessage;

    [ObservableProperty]
    private bool _hasError;

    public UserProfileViewModel(
        ILearnerBackupExporter backupExporter,
        ILearnerBackupRestorer backupRestorer,
        ILearnerProgressRepository progress,
        ICurrentLearnerService currentLearner,
        ILogger<UserProfileViewModel> logger)
    {
        _backupExporter = backupExporter;
        _backupRestorer = backupRestorer;
        _progress = progress;
        _currentLearner = currentLearner;
        _logger = logger;
        // Export is disabled while any of the three operations runs. This predicate is only
        // re-read when NotifyCanExecuteChanged is called, which each operation does on entry and
        // exit.
        ExportBackupCommand = new AsyncRelayCommand(
            ExportBackupAsync,
            () => !IsExporting && !IsRestoring && !IsClearingConfusions);
    }

    public IAsyncRelayCommand ExportBackupCommand { get; }

    public async Task<bool> ClearLearnedDistractorsAsync(
        CancellationToken cancellationToken = default)
    {
        // Guards against a second concurrent clear. Returning false here leaves the status
        // untouched, so the running call's message stands.
        if (IsClearingConfusions)
        {
            return false;
        }

        IsClearingConfusions = true;
        ExportBackupCommand.NotifyCanExecuteChanged();
        StatusMessage = null;
        HasError = false;

        try
        {
            var learner = await _currentLearner.GetCurrentAsync(
                cancellationToken);
            await _progress.ClearConfusionsAsync(
                learner.Id,
                cancellationToken);
            StatusMessage = "Learned distractors cleared for this profile.";
            return true;
        }
        catch (OperationCanceledException)
        {
            // Any cancellation, whether or not it came from the token, is treated as a silent
            // failure with no error flag and no message.
            StatusMessage = null;
            return false;
        }
        catch (Exception exception)
        {
            _logger.LogError(
                exception,
                "Learned distractors could not be cleared for the current profile.");
            HasError = true;
            StatusMessage =
                "Learned distractors could not be cleared. Please try again.";
            return false;
        }
        finally
        {
            IsClearingConfusions = false;
            ExportBackupCommand.NotifyCanExecuteChanged();
        }
    }

    public async Task<bool> RestoreBackupAsync()
    {
        // Only a restore already in progress blocks this. An export or clear running at the same
        // time does not.
        if (IsRestoring)
        {
            return false;
        }

        IsRestoring = true;
        ExportBackupCommand.NotifyCanExecuteChanged();
        StatusMessage = null;
        HasError = false;

        try
        {
            var restored = await _backupRestorer.RestoreAsync(CancellationToken.None);
            // A false result from the restorer is passed through with no message and no error
            // flag, unlike a thrown exception.
            if (restored)
            {
                StatusMessage = "Learner backup restored.";
            }

            return restored;
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "The learner database could not be restored.");
            HasError = true;
            // The message of an InvalidDataException is shown to the user as is, so its text must
            // be fit for display. Every other exception gets the generic text.
            StatusMessage = exception is InvalidDataException
                ? exception.Message
                : "The learner backup could not be restored. Please try again.";
            return false;
        }
        finally
        {
            IsRestoring = false;
            ExportBackupCommand.NotifyCanExecuteChanged();
        }
    }

    private async Task ExportBackupAsync()
    {
        IsExporting = true;
        ExportBackupCommand.NotifyCanExecuteChanged();
        StatusMessage = null;
        HasError = false;

        try
        {
            // No cancellation token is passed, so the OperationCanceledException branch below only
            // covers cancellation raised inside the exporter itself.
            await _backupExporter.ExportAsync(CancellationToken.None);
            StatusMessage = "Learner backup exported.";
        }
        catch (OperationCanceledException)
        {
            StatusMessage = null;
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "The learner database could not be exported.");
            HasError = true;
            StatusMessage =
                "The learner backup could not be exported. Please try again.";
        }
        finally
        {
            IsExporting = false;
            ExportBackupCommand.NotifyCanExecuteChanged();
        }
    }
}
