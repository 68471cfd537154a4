/*
 * Searches the subtitle source for films and shows, and imports a picked film's or episode's
 * Japanese subtitle as a quest; it can also download a subtitle from a pasted link and import
 * that. All three commands run their work through RunAsync, which sets IsBusy, logs and shows
 * failures and ends quietly on cancellation. Successful imports go through Report, which keeps the
 * result in ImportedQuest and writes a summary to StatusMessage. A new search clears the results
 * and the picked feature, and picking a feature clears the picked episode.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Jallenix.Interface.Content;
using Jallenix.Models.Content;
using Microsoft.Extensions.Logging;

namespace Jallenix.ViewModels.Quests;

/// <summary>
/// Builds a quest from subtitles: search a film or show, pick it (or one of its episodes) and import
/// its Japanese subtitle, paired with the English one when there is one; or import a subtitle from a
/// link. The imported quest joins the learner's quests.
/// </summary>
public sealed partial class BuildQuestViewModel : ObservableObject
{
    /// <summary>
    /// Language codes passed to the subtitle source and to the link download.
    /// </summary>
    private const string SubtitleLanguage = "ja", EnglishLanguage = "en";
    private readonly ISubtitleSourceService _source;
    private readonly ISubtitleUrlDownloadService _urlDownloads;
    private readonly ISubtitleQuestImportService _importer;
    private readonly ILogger<BuildQuestViewModel> _logger;

    public BuildQuestViewModel(
        ISubtitleSourceService source,
        ISubtitleUrlDownloadService urlDownloads,
        ISubtitleQuestImportService importer,
        ILogger<BuildQuestViewModel> logger)
    {
        _source = source;
        _urlDownloads = urlDownloads;
        _importer = importer;
        _logger = logger;
    }

    public ObservableCollection<MediaFeature> Results { get; } = [];

    [ObservableProperty] private string _query = "";
    [ObservableProperty] private MediaFeature? _selectedFeature;
    [ObservableProperty] private MediaEpisode? _selectedEpisode;
    [ObservableProperty] private string _subtitleUrl = "";
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string? _statusMessage;
    [ObservableProperty] private ImportedQuestResult? _importedQuest;

    /// <summary>
    /// Keeps an episode of a previously picked show from staying selected under a different
    /// feature.
    /// </summary>
    partial void OnSelectedFeatureChanged(MediaFeature? value) => SelectedEpisode = null;

    [RelayCommand]
    private async Task SearchAsync(CancellationToken ct)
    {
        // Cleared before the checks, so even a refused search empties the old list.
        Results.Clear();
        SelectedFeature = null;
        if (!_source.IsConfigured)
        {
            StatusMessage = "Subtitle search is not set up.";
            return;
        }

        if (string.IsNullOrWhiteSpace(Query))
        {
            StatusMessage = "Type a film or show title to search.";
            return;
        }

        await RunAsync(async () =>
        {
            foreach (MediaFeature feature in await _source.SearchAsync(Query.Trim(), SubtitleLanguage, ct))
            {
                Results.Add(feature);
            }

            // A null status clears any earlier message when something was found.
            StatusMessage = Results.Count == 0 ? $"Nothing found for \"{Query.Trim()}\"." : null;
        });
    }

    /// <summary>
    /// A show needs one of its episodes picked; the quest is named after the film or the episode.
    /// </summary>
    [RelayCommand]
    private async Task ImportAsync(CancellationToken ct)
    {
        // A film needs only a feature; a TvShow also needs an episode.
        if (SelectedFeature is not { } feature || (feature.Type == MediaFeatureType.TvShow && SelectedEpisode is null))
        {
            StatusMessage = SelectedFeature is null ? "Pick a film or show first." : "Pick an episode first.";
            return;
        }

        MediaEpisode? episode = SelectedEpisode;
        // An episode's own FeatureId is used both for the download and for the identity, so each
        // episode becomes its own quest.
        long featureId = episode?.FeatureId ?? feature.FeatureId;
        // The season is the one whose episodes contain the pick, and numbers are padded to two
        // digits. For example, title "Show" with season 1, episode 3 gives "Show S01E03".
        string name = episode is null
            ? feature.Title
            : $"{feature.Title} S{feature.Seasons.First(season => season.Episodes.Contains(episode)).SeasonNumber:00}E{episode.EpisodeNumber:00}";
        await RunAsync(async () =>
        {
            // The Japanese subtitle is required: any failure here ends the import through
            // RunAsync's handler.
            SubtitleDownloadResult subtitle = await _source.DownloadBestSubtitleAsync(featureId, SubtitleLanguage, ct);
            SubtitleDownloadResult? english = null;
            // Only InvalidOperationException is treated as "no English subtitle" and logged at
            // information level; any other exception still ends the whole import.
            try
            {
                english = await _source.DownloadBestSubtitleAsync(featureId, EnglishLanguage, ct);
            }
            catch (InvalidOperationException ex)
            {
                _logger.LogInformation(ex, "No English subtitle for feature {FeatureId}.", featureId);
            }

            string identity = $"opensubtitles:{featureId}";
            // Pairs the subtitles when English was found; otherwise only the Japanese one is
            // imported.
            Report(name, english is null
                ? await _importer.ImportAsync(subtitle, name, identity, ct)
                : await _importer.ImportBilingualAsync(subtitle, english, name, identity, ct));
        });
    }

    [RelayCommand]
    private async Task ImportFromUrlAsync(CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(SubtitleUrl))
        {
            StatusMessage = "Paste a link to a subtitle file.";
            return;
        }

        await RunAsync(async () =>
        {
            SubtitleDownloadResult subtitle = await _urlDownloads.DownloadAsync(SubtitleUrl.Trim(), SubtitleLanguage, ct);
            // Only the last extension is removed, so "show.ja.srt" gives the name "show.ja". No
            // identity is passed for a link import.
            string name = Path.GetFileNameWithoutExtension(subtitle.FileName);
            Report(name, await _importer.ImportAsync(subtitle, name, cancellationToken: ct));
        });
    }

    private void Report(string name, ImportedQuestResult result)
    {
        ImportedQuest = result;
        // With zero matched words and zero matched phrases, the quest is reported as empty;
        // otherwise both counts are shown.
        StatusMessage = result.MatchedLexemeCount + result.MatchedPhraseCount == 0
            ? $"No known words were found in \"{name}\"; the quest is empty."
            : $"Quest \"{name}\" created with {result.MatchedLexemeCount} words and {result.MatchedPhraseCount} phrases.";
    }

    /// <summary>
    /// Runs one search or import with the busy flag set; a failure is logged and shown, a
    /// cancellation only ends it.
    /// </summary>
    private async Task RunAsync(Func<Task> work)
    {
        IsBusy = true;
        try
        {
            await work();
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Building a quest from subtitles failed.");
            StatusMessage = ex.Message;
        }
        finally
        {
            // Runs on every exit, so IsBusy is never left set after a failure.
            IsBusy = false;
        }
    }
}
