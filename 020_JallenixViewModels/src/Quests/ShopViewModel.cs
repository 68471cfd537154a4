/*
 * Backs a quest shop screen: it reads filter choices and quest listings from a marketplace
 * repository, asks a catalog service to refresh the remote catalog, and pages through matches 50
 * at a time. A load first shows whatever the repository already holds, then refreshes the catalog
 * and reads filters and results again. Every change to the search text or a filter selection
 * starts a new search, unless _updatingFilters is set while choices are rebuilt in bulk. Loads and
 * searches each keep their own cancellation source, so a newer call cancels the older one, and
 * only the newest call clears its busy flag.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Jallenix.Interface.Data.Quests;
using Jallenix.Interface.Quests;
using Jallenix.Models.Quests;
using Microsoft.Extensions.Logging;
using System.Collections.ObjectModel;
using System.Globalization;

namespace Jallenix.ViewModels.Quests;

public partial class ShopViewModel : ObservableObject
{
    private readonly IMarketplaceRepository _repository;
    private readonly IMarketplaceCatalogService _catalog;
    private readonly ILogger<ShopViewModel> _logger;
    /// <summary>
    /// Searches ask for one row more than this, so the extra row shows whether another page exists.
    /// </summary>
    private const int PageSize = 50;

    private CancellationTokenSource? _loadCancellation;
    private CancellationTokenSource? _searchCancellation;
    /// <summary>
    /// _updatingFilters stops the change handlers from searching during bulk assignments;
    /// _hasCatalog is true once the repository reports at least one language.
    /// </summary>
    private bool _updatingFilters, _hasCatalog;
    /// <summary>
    /// Filter of the last fresh search, which LoadMoreAsync reuses with a new offset so later pages
    /// follow the query already on screen.
    /// </summary>
    private MarketplaceFilter? _activeFilter;

    public ShopViewModel(
        IMarketplaceRepository repository,
        IMarketplaceCatalogService catalog,
        ILogger<ShopViewModel> logger)
    {
        _repository = repository;
        _catalog = catalog;
        _logger = logger;
        Quests = [];
        // Index 0 of each list is the "all" choice, which Replace keeps in place when it rebuilds
        // a list.
        Languages = [new ShopFilterChoice("All languages")];
        Difficulties = [new ShopFilterChoice("All levels")];
        Topics = [new ShopFilterChoice("All topics")];
        Prices = [new ShopFilterChoice("All prices"), new ShopFilterChoice("Free", "free"), new ShopFilterChoice("Paid", "paid")];
    }

    public ObservableCollection<ShopQuestCard> Quests { get; }
    public ObservableCollection<ShopFilterChoice> Languages { get; }
    public ObservableCollection<ShopFilterChoice> Difficulties { get; }
    public ObservableCollection<ShopFilterChoice> Topics { get; }
    public IReadOnlyList<ShopFilterChoice> Prices { get; }
    [ObservableProperty] private string _searchText = "";
    [ObservableProperty] private ShopFilterChoice? _selectedLanguage;
    [ObservableProperty] private ShopFilterChoice? _selectedDifficulty;
    [ObservableProperty] private ShopFilterChoice? _selectedTopic;
    [ObservableProperty] private ShopFilterChoice? _selectedPrice;
    [ObservableProperty] private bool _showFilters = true;
    [ObservableProperty] private bool _isRefreshing;
    [ObservableProperty] private bool _isSearching;
    [ObservableProperty] private bool _hasMore;
    [ObservableProperty] private string? _statusMessage, _errorMessage;
    [ObservableProperty] private string _resultSummary = "Available quests", _emptyMessage = "Loading available quests…";

    public Task LoadAsync() => LoadCoreAsync(force: false);

    [RelayCommand]
    private Task RefreshAsync() => LoadCoreAsync(force: true);

    private async Task LoadCoreAsync(bool force)
    {
        // Cancels any load still running, so only the newest load goes on to update the screen.
        _loadCancellation?.Cancel();
        using var cancellation = new CancellationTokenSource();
        _loadCancellation = cancellation;
        var ct = cancellation.Token;
        IsRefreshing = true;
        StatusMessage = null;

        try
        {
            // The first pass shows saved data before the network refresh; any failure other than
            // cancellation is only logged, so the refresh still runs.
            try { await ReadFiltersAsync(ct); await SearchAsync(); }
            catch (Exception ex) when (ex is not OperationCanceledException) { _logger.LogWarning(ex, "Saved shop catalog could not be read."); }
            ct.ThrowIfCancellationRequested();
            // The force flag is true only for the Refresh command.
            await _catalog.RefreshAsync(force, ct);
            ct.ThrowIfCancellationRequested();
            await ReadFiltersAsync(ct);
            await SearchAsync();
        }
        catch (Exception) when (ct.IsCancellationRequested) { }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Shop catalog refresh failed.");
            // With saved quests the user can keep browsing; without them the screen asks for a
            // connection.
            StatusMessage = _hasCatalog ? "Couldn't connect. Browsing previously loaded quests." : "Connect to the internet and tap Refresh to load the shop.";
            if (!_hasCatalog) EmptyMessage = "No quests loaded yet.";
        }
        finally
        {
            // A load that a newer one has replaced leaves IsRefreshing alone, because the newer
            // load still owns it.
            if (ReferenceEquals(_loadCancellation, cancellation)) { _loadCancellation = null; IsRefreshing = false; }
        }
    }

    private async Task ReadFiltersAsync(CancellationToken ct)
    {
        var options = await _repository.GetFilterOptionsAsync(ct);
        ct.ThrowIfCancellationRequested();
        _hasCatalog = options.Languages.Count > 0;
        // Assigning the Selected properties would otherwise start one search per filter; the
        // caller runs a single SearchAsync afterwards.
        _updatingFilters = true;
        try
        {
            SelectedLanguage = Replace(Languages, options.Languages.Select(code => new ShopFilterChoice(LanguageName(code), code)), SelectedLanguage);
            // Scheme "cefr" with code "B1" gives the label "CEFR B1"; an empty scheme leaves just
            // "B1" after Trim.
            SelectedDifficulty = Replace(Difficulties, options.Difficulties.Select(d => new ShopFilterChoice((d.Scheme.ToUpperInvariant() + " " + d.Code).Trim(), d.Code, d.Scheme)), SelectedDifficulty);
            // The tag "daily-life" is shown as "daily life" but searched by its original code.
            SelectedTopic = Replace(Topics, options.Tags.Select(t => new ShopFilterChoice(t.Replace('-', ' '), t)), SelectedTopic);
            SelectedPrice ??= Prices[0];
        }
        finally { _updatingFilters = false; }
    }

    /// <summary>
    /// Refills the list in label order behind its "all" entry and returns the entry whose Code and
    /// Scheme match the old selection, or the "all" entry if that choice is gone.
    /// </summary>
    private static ShopFilterChoice Replace(
        ObservableCollection<ShopFilterChoice> target,
        IEnumerable<ShopFilterChoice> choices,
        ShopFilterChoice? selected)
    {
        var all = target[0];
        target.Clear(); target.Add(all);
        foreach (var choice in choices.OrderBy(c => c.Label, StringComparer.CurrentCultureIgnoreCase)) target.Add(choice);
        return target.FirstOrDefault(c => c.Code == selected?.Code && c.Scheme == selected?.Scheme) ?? all;
    }

    [RelayCommand(AllowConcurrentExecutions = true)]
    public Task SearchAsync() => RunSearchAsync(append: false);

    [RelayCommand]
    public Task LoadMoreAsync() => HasMore && !IsSearching ? RunSearchAsync(append: true) : Task.CompletedTask;

    private async Task RunSearchAsync(bool append)
    {
        // Searches triggered while filters are being rebuilt are dropped; the code that set the
        // flag searches once afterwards.
        if (_updatingFilters) return;
        _searchCancellation?.Cancel();
        using var cancellation = new CancellationTokenSource();
        _searchCancellation = cancellation;
        var ct = cancellation.Token;
        // After one full page this is 50, so the next request skips the quests already shown.
        var offset = append ? Quests.Count : 0;
        var filter = new MarketplaceFilter(
            SearchText,
            SelectedLanguage?.Code,
            null,
            SelectedDifficulty?.Scheme,
            SelectedDifficulty?.Code,
            SelectedTopic?.Code,
            SelectedPrice?.Code switch { "free" => true, "paid" => false, _ => null },
            PageSize + 1,
            offset);
        // Paging keeps the stored query and changes only its offset; with no stored query, it
        // falls back to the filter built from the current fields.
        var activeFilter = append && _activeFilter is not null ? _activeFilter with { Offset = offset } : filter;
        if (!append) _activeFilter = activeFilter;
        IsSearching = true;
        ErrorMessage = null;
        // A fresh search empties the list at once, so results from the previous query never mix
        // with new ones.
        if (!append) { Quests.Clear(); HasMore = false; EmptyMessage = "Searching…"; }
        try
        {
            var results = await _repository.SearchAsync(activeFilter, ct);
            ct.ThrowIfCancellationRequested();
            // At most PageSize cards are added; the extra row only sets HasMore.
            foreach (var quest in results.Take(PageSize))
                Quests.Add(new ShopQuestCard(quest.Title, quest.Description, string.Join(" · ", new[] { LanguageName(quest.TargetLanguageCode), $"{quest.DifficultyScheme?.ToUpperInvariant()} {quest.DifficultyCode}".Trim(), $"{quest.ItemCount} items", quest.Author }.Where(s => !string.IsNullOrWhiteSpace(s))), quest.IsFree ? "Free" : "Paid"));
            HasMore = results.Count > PageSize;
            // For example, 51 rows give 50 cards, HasMore true and the summary "50+ quests".
            ResultSummary = $"{Quests.Count}{(HasMore ? "+" : "")} {(Quests.Count == 1 ? "quest" : "quests")}";
            EmptyMessage = "No quests match. Try another search or clear the filters.";
        }
        catch (Exception) when (ct.IsCancellationRequested) { }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Shop search failed.");
            ErrorMessage = "Couldn't search quests. Please try again.";
            EmptyMessage = "Search is unavailable. Tap Refresh to try again.";
        }
        finally
        {
            // Only the newest search clears IsSearching, so a cancelled search cannot hide the
            // progress of the search that replaced it.
            if (ReferenceEquals(_searchCancellation, cancellation)) { _searchCancellation = null; IsSearching = false; }
        }
    }

    // Each change of the text or a filter starts a fresh search.
    partial void OnSearchTextChanged(string value) => _ = SearchAsync();
    partial void OnSelectedLanguageChanged(ShopFilterChoice? value) => _ = SearchAsync();
    partial void OnSelectedDifficultyChanged(ShopFilterChoice? value) => _ = SearchAsync();
    partial void OnSelectedTopicChanged(ShopFilterChoice? value) => _ = SearchAsync();
    partial void OnSelectedPriceChanged(ShopFilterChoice? value) => _ = SearchAsync();

    [RelayCommand] private void ToggleFilters() => ShowFilters = !ShowFilters;
    [RelayCommand]
    private async Task ClearFiltersAsync()
    {
        _updatingFilters = true;
        // With the flag set, these five assignments start no searches; the single search comes
        // after the flag is cleared.
        SearchText = ""; SelectedLanguage = Languages[0]; SelectedDifficulty = Difficulties[0]; SelectedTopic = Topics[0]; SelectedPrice = Prices[0];
        _updatingFilters = false;
        await SearchAsync();
    }

    /// <summary>
    /// Stops any running load and search.
    /// </summary>
    public void Cancel() { _loadCancellation?.Cancel(); _searchCancellation?.Cancel(); }
    private static string LanguageName(string code)
    {
        // A code that names no known culture is shown as the raw code.
        try { return CultureInfo.GetCultureInfo(code).EnglishName; }
        catch (CultureNotFoundException) { return code; }
    }
}
