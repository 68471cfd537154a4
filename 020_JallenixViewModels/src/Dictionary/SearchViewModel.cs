/*
 * Runs dictionary meaning searches for a view and exposes the results, a writing-system filter
 * list, and loading, error and status properties. Searches start from SearchNowCommand, or from a
 * change of filter while text is entered. Each new search cancels the previous token source and
 * increments a version counter. A search applies its results, error state or loading flag only if
 * its version is still the latest, so late replies from superseded searches are dropped.
 * OpenResultCommand raises NavigationRequested keyed by the lexeme key, or by the grapheme key
 * when there is no lexeme key.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Jallenix.Models.Writing;
using Jallenix.ViewModels.Dictionary.Presentation;
using Jallenix.Interface.Dictionary;
using Microsoft.Extensions.Logging;
using System.Diagnostics;

namespace Jallenix.ViewModels.Dictionary;

public sealed partial class SearchViewModel : ObservableObject
{
    private readonly IDictionarySearchService _searchService;
    private readonly SearchPresentationConfig _config;
    private readonly ILogger<SearchViewModel> _logger;

    /// <summary>
    /// Token source of the search in flight. Each new search replaces it, and CancelCurrentSearch
    /// cancels and disposes it.
    /// </summary>
    private CancellationTokenSource? _searchCts;
    /// <summary>
    /// Each request increments this, and a search compares its captured value against it. For
    /// example, search A takes 1 and search B takes 2; when A's reply arrives, 1 != 2, so A is
    /// discarded.
    /// </summary>
    private int _searchVersion;

    public SearchViewModel(
        IDictionarySearchService searchService,
        SearchPresentationConfig config,
        ILogger<SearchViewModel> logger)
    {
        _searchService = searchService;
        _config = config;
        _logger = logger;
        // Starts at the same prompt that Reset restores.
        _statusMessage = config.SearchPrompt;
        Results = new ObservableCollection<SearchResultPresentation>();
        WritingSystems = new ObservableCollection<WritingSystemFilterPresentation>();
        SearchNowCommand = new AsyncRelayCommand(ExecuteImmediateSearchAsync);
        OpenResultCommand = new RelayCommand<SearchResultPresentation>(OpenResult);
    }

    public ObservableCollection<SearchResultPresentation> Results { get; }
    public ObservableCollection<WritingSystemFilterPresentation> WritingSystems { get; }

    public IAsyncRelayCommand SearchNowCommand { get; }
    public IRelayCommand<SearchResultPresentation> OpenResultCommand { get; }

    public event EventHandler<SearchNavigationRequestedEventArgs>? NavigationRequested;

    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        // A filled list means loading already happened, so later calls do nothing. If the service
        // call throws, nothing is added yet and a later call tries again.
        if (WritingSystems.Count > 0)
            return;

        var sw = Stopwatch.StartNew();

        IReadOnlyList<WritingSystem> writingSystems =
            await _searchService.GetAvailableWritingSystemsAsync(cancellationToken);

        // The first entry carries a null writing system and stands for no filter, so the selection
        // at index 0 below means all writing systems.
        WritingSystems.Add(new WritingSystemFilterPresentation(_config.AllLabel, null));

        foreach (WritingSystem writingSystem in writingSystems)
            WritingSystems.Add(new WritingSystemFilterPresentation(writingSystem.Name, writingSystem));

        // Setting this runs OnSelectedWritingSystemChanged, which starts a search if text is
        // already entered.
        SelectedWritingSystem = WritingSystems[0];

        sw.Stop();

        _logger.LogInformation(
            "[PERF][SearchViewModel][OperationId:{OperationId}] Writing-system initialization END. ElapsedMs={ElapsedMs}, Count={Count}",
            GetOperationId(),
            sw.ElapsedMilliseconds,
            writingSystems.Count);
    }

    [ObservableProperty]
    private string _searchText = string.Empty;

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private string _statusMessage;

    [ObservableProperty]
    private bool _isError;

    [ObservableProperty]
    private WritingSystemFilterPresentation? _selectedWritingSystem;

    partial void OnSelectedWritingSystemChanged(
        WritingSystemFilterPresentation? value)
    {
        // The returned task is not awaited; SearchAsync catches its own exceptions. With blank
        // text the current reset state is left alone.
        if (!string.IsNullOrWhiteSpace(SearchText))
            _ = ExecuteImmediateSearchAsync();
    }

    private Task ExecuteImmediateSearchAsync()
    {
        string text = (SearchText ?? string.Empty).Trim();
        // The previous search is cancelled before the version increments, so it sees both a
        // cancelled token and a stale version.
        CancelCurrentSearch();
        int version = Interlocked.Increment(ref _searchVersion);
        // Blank text still increments the version, so a search already in flight finishes without
        // touching Results. For example, "  " trims to "" and leads straight to Reset.
        if (text.Length == 0) { Reset(); return Task.CompletedTask; }
        _searchCts = new CancellationTokenSource();
        return SearchAsync(text, version, _searchCts.Token);
    }

    private async Task SearchAsync(
        string text,
        int version,
        CancellationToken cancellationToken)
    {
        // This activity gives GetOperationId a trace id for this search's START and END logs, and
        // it is disposed when the method returns.
        using var traceActivity = new Activity("Jallenix.DictionarySearch")
            .SetIdFormat(ActivityIdFormat.W3C)
            .Start();

        string operationId = GetOperationId();
        var sw = Stopwatch.StartNew();

        try
        {
            _logger.LogInformation(
                "[PERF][SearchViewModel][OperationId:{OperationId}] Submitted search START. Text={SearchText}, WritingSystem={WritingSystem}",
                operationId,
                text,
                SelectedWritingSystem?.Code ?? "All");

            IsLoading = true;
            IsError = false;
            StatusMessage = _config.SearchingText;

            IReadOnlyList<Jallenix.Models.Dictionary.DictionarySearchResult> results =
                await _searchService.SearchByMeaningAsync(
                    text,
                    SelectedWritingSystem?.Code,
                    _config.ResultLimit,
                    cancellationToken);

            // Checked after the await because a newer search or a reset may have started
            // meanwhile.
            if (version != _searchVersion)
                return;

            Results.Clear();
            foreach (Jallenix.Models.Dictionary.DictionarySearchResult result in results)
                Results.Add(new SearchResultPresentation(result));

            // NoResultsText is used as a format string, with {0} replaced by the trimmed search
            // text.
            StatusMessage = Results.Count == 0
                ? string.Format(System.Globalization.CultureInfo.InvariantCulture, _config.NoResultsText, text)
                : string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0} result(s).", Results.Count);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Meaning search failed for {SearchText}", text);

            // A failure from a superseded search is logged but leaves the newer search's state
            // intact.
            if (version != _searchVersion)
                return;

            Results.Clear();
            IsError = true;
            StatusMessage = _config.FailureText;
        }
        finally
        {
            sw.Stop();

            _logger.LogInformation(
                "[PERF][SearchViewModel][OperationId:{OperationId}] Submitted search END. ElapsedMs={ElapsedMs}, Current={IsCurrent}",
                operationId,
                sw.ElapsedMilliseconds,
                version == _searchVersion);

            // Only the current search clears IsLoading. A cancelled or stale one leaves the flag
            // to the newer search, or to Reset, which already cleared it.
            if (version == _searchVersion)
                IsLoading = false;
        }
    }

    private void OpenResult(SearchResultPresentation? result)
    {
        // The lexeme key wins when both keys are set. A null result, or one with neither key,
        // raises no event.
        string? lexemeStableKey = result?.LexemeStableKey;
        if (lexemeStableKey is not null)
        {
            NavigationRequested?.Invoke(
                this,
                new SearchNavigationRequestedEventArgs(lexemeStableKey));
            return;
        }

        string? graphemeStableKey = result?.GraphemeStableKey;
        if (graphemeStableKey is not null)
        {
            NavigationRequested?.Invoke(
                this,
                SearchNavigationRequestedEventArgs.ForGrapheme(graphemeStableKey));
        }
    }

    private void CancelCurrentSearch()
    {
        // Setting the field to null afterwards makes repeated calls harmless.
        _searchCts?.Cancel();
        _searchCts?.Dispose();
        _searchCts = null;
    }

    private void Reset()
    {
        Results.Clear();
        IsError = false;
        IsLoading = false;
        StatusMessage = _config.SearchPrompt;
    }

    /// <summary>
    /// Returns "none" when no activity is current, as in InitializeAsync unless the caller started
    /// one.
    /// </summary>
    private static string GetOperationId()
        => Activity.Current?.TraceId.ToString() ?? "none";
}
