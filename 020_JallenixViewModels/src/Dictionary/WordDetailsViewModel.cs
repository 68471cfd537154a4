/*
 * Loads one word's details by key from the lexeme repository and, when an image catalog is
 * supplied, merges catalog images into each grapheme's assets before publishing the result as
 * Word. Assigning Word runs OnWordChanged, which rebuilds the cached grapheme list and raises
 * change notifications for the derived properties and for the pronunciation command's enabled
 * state. After a word is found, its installed quests are loaded into a child view model.
 * Pronunciation goes through the speech service, and a missing voice is reported through an event.
 * Each load step is logged with an operation id and elapsed time.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Jallenix.Interface.Data.Dictionary;
using Jallenix.Interface.Content;
using Jallenix.Interface.Platform.Preferences;
using Jallenix.Interface.Platform.Pronunciation;
using Jallenix.Interface.Quests;
using Jallenix.Models.Dictionary;
using Jallenix.ViewModels.Dictionary.Presentation;
using Microsoft.Extensions.Logging;
using System.Diagnostics;

namespace Jallenix.ViewModels.Dictionary;

public partial class WordDetailsViewModel : ObservableObject
{
    /// <summary>
    /// Raised through PronunciationMessageRequested only when the service reports NoMatchingVoice.
    /// </summary>
    private const string NoMatchingVoiceMessage = "No matching pronunciation voice is available.";
    private readonly ILexemeRepository _lexemeRepository;
    private readonly IPronunciationService _pronunciationService;
    private readonly ILogger<WordDetailsViewModel> _logger;
    /// <summary>
    /// Optional: when null, LoadAsync skips the image merge and keeps the repository's assets
    /// unchanged.
    /// </summary>
    private readonly IContentImageCatalog? _contentImages;
    /// <summary>
    /// Optional: when null, animations are kept, because HideDictionaryAnimations is then treated
    /// as false.
    /// </summary>
    private readonly IDisplayPreferences? _displayPreferences;

    public WordDetailsViewModel(ILexemeRepository lexemeRepository,
        IPronunciationService pronunciationService,
        ILogger<WordDetailsViewModel> logger,
        IQuestService questService,
        IContentImageCatalog? contentImages = null,
        IDisplayPreferences? displayPreferences = null)
    {
        _lexemeRepository = lexemeRepository;
        _pronunciationService = pronunciationService;
        _logger = logger;
        _contentImages = contentImages;
        _displayPreferences = displayPreferences;
        // The quest child view model shares this view model's logger.
        InstalledQuests = new DictionaryEntryQuestsViewModel(questService, logger);

        // The enabled state follows HasPrimaryReading, but it is only re-queried when
        // OnWordChanged calls NotifyCanExecuteChanged.
        PlayPronunciationCommand = new AsyncRelayCommand(PlayPronunciationAsync,
            () => HasPrimaryReading);
    }

    public event Action<string>? PronunciationMessageRequested;

    public IAsyncRelayCommand PlayPronunciationCommand { get; }
    public DictionaryEntryQuestsViewModel InstalledQuests { get; }

    [ObservableProperty]
    public partial bool IsLoading { get; set; }

    [ObservableProperty]
    public partial string? ErrorMessage { get; set; }

    [ObservableProperty]
    public partial WordDetails? Word { get; set; }

    /// <summary>
    /// Built once per Word change, so repeated reads return the same instances; Senses, by
    /// contrast, builds new wrappers on every read.
    /// </summary>
    private IReadOnlyList<GraphemeDetailsPresentation> _graphemes = Array.Empty<GraphemeDetailsPresentation>();

    public bool HasPrimaryReading => !string.IsNullOrWhiteSpace(Word?.PrimaryReading);
    /// <summary>
    /// Allocates a fresh array on each get, and FirstDefinition enumerates it again.
    /// </summary>
    public IReadOnlyList<WordSensePresentation> Senses => Word?.Senses.Select(sense => new WordSensePresentation(sense)).ToArray() ?? Array.Empty<WordSensePresentation>();
    public IReadOnlyList<GraphemeDetailsPresentation> Graphemes => _graphemes;

    /// <summary>
    /// Generated hook that runs whenever Word is assigned a different value, including null after a
    /// failure or a missing key.
    /// </summary>
    partial void OnWordChanged(WordDetails? value)
    {
        _graphemes = value?.Graphemes.Select(grapheme => new GraphemeDetailsPresentation(grapheme)).ToArray()
            ?? Array.Empty<GraphemeDetailsPresentation>();
        OnPropertyChanged(nameof(HasPrimaryReading));
        OnPropertyChanged(nameof(Senses));
        OnPropertyChanged(nameof(Graphemes));
        OnPropertyChanged(nameof(FirstDefinition));
        PlayPronunciationCommand.NotifyCanExecuteChanged();
    }

    public string FirstDefinition
    {
        get
        {
            // Scans senses in order and returns the first non-blank first gloss. For example,
            // senses whose glosses are [], [" "] and ["water"] yield "water". It returns an empty
            // string when no sense qualifies.
            foreach (var sense in Senses)
            {
                if (sense.Glosses.Count > 0 && !string.IsNullOrWhiteSpace(sense.Glosses[0]))
                {
                    return sense.Glosses[0];
                }
            }

            return string.Empty;
        }
    }

    public async Task LoadAsync(string stableKey, CancellationToken cancellationToken, string? operationId = null)
    {
        // Cleared first so quests from the previous word never remain, even when this load exits
        // early or fails.
        InstalledQuests.Clear();
        // Without a caller id, a fresh id is generated, e.g. "wdvm:" followed by a 32-digit hex
        // GUID.
        var opId = string.IsNullOrWhiteSpace(operationId)
            ? $"wdvm:{Guid.NewGuid():N}"
            : operationId;
        var totalStopwatch = Stopwatch.StartNew();
        LogLoadDiagnostics(LogLevel.Information, opId, stableKey, "LoadAsync START.");

        // The early return happens before the try block, so IsLoading is not reset here and keeps
        // its previous value.
        if (string.IsNullOrWhiteSpace(stableKey))
        {
            ErrorMessage = "Missing word key.";
            Word = null;
            LogLoadDiagnostics(LogLevel.Warning, opId, stableKey, "LoadAsync END due to missing stable key.");
            return;
        }

        try
        {
            var uiStateStopwatch = Stopwatch.StartNew();
            IsLoading = true;
            ErrorMessage = null;
            uiStateStopwatch.Stop();
            LogLoadDiagnostics(
                LogLevel.Debug,
                opId,
                stableKey,
                $"UI state update (IsLoading/ErrorMessage) completed. ElapsedMs={uiStateStopwatch.ElapsedMilliseconds}");

            var repositoryLoadStart = Stopwatch.StartNew();
            // The key is trimmed for the lookup, but the log lines record the untrimmed key.
            var word = await _lexemeRepository.GetWordDetailsAsync(stableKey.Trim(), cancellationToken);
            if (word is not null && _contentImages is not null)
            {
                // A single catalog call fetches images for every grapheme key of the word.
                var images = await _contentImages.GetImagesAsync(word.Graphemes.Select(static grapheme => grapheme.StableKey).ToArray(), cancellationToken);
                word = word with
                {
                    Graphemes = word.Graphemes.Select(grapheme =>
                    {
                        // A grapheme without a catalog entry leaves assets null, which becomes an
                        // empty sequence below.
                        images.TryGetValue(grapheme.StableKey, out var assets);
                        // When HideDictionaryAnimations is true, assets whose role is "animation"
                        // are dropped. Every remaining catalog asset is then relabeled with the
                        // "mnemonicimage" role.
                        var pictograph = (assets ?? Array.Empty<Jallenix.Models.Content.ContentAssetReference>())
                            .Where(asset => !(_displayPreferences?.HideDictionaryAnimations ?? false) || asset.RoleCode != "animation")
                            .Select(asset => asset with { RoleCode = "mnemonicimage" });
                        // Existing "mnemonicimage" assets are replaced by the catalog ones, and
                        // the merged list is ordered by SortOrder. For example, with repository
                        // assets A(sort 1) and an old mnemonic image M(sort 2), plus a catalog
                        // image C(sort 3), the result is A, C.
                        return grapheme with
                        {
                            Assets = grapheme.Assets
                                .Where(asset => asset.RoleCode != "mnemonicimage")
                                .Concat(pictograph)
                                .OrderBy(asset => asset.SortOrder)
                                .ToArray()
                        };
                    }).ToArray()
                };
            }
            // Checked before the assignment so a canceled load never publishes a word, even if the
            // awaited calls returned normally.
            cancellationToken.ThrowIfCancellationRequested();
            Word = word;
            // This timing also covers the image merge and the Word assignment, not only the
            // repository call.
            repositoryLoadStart.Stop();
            LogLoadDiagnostics(
                LogLevel.Information,
                opId,
                stableKey,
                $"Repository GetWordDetailsAsync completed. ElapsedMs={repositoryLoadStart.ElapsedMilliseconds}");

            if (Word is null)
            {
                ErrorMessage = "Word not found.";
            }
            else
            {
                // Quests are requested with the returned word's StableKey rather than the caller's
                // raw key.
                await InstalledQuests.LoadAsync(Word.StableKey, cancellationToken);
            }

            LogLoadDiagnostics(
                LogLevel.Information,
                opId,
                stableKey,
                $"Word assignment and message update completed. HasWord={Word is not null}");
        }
        catch (OperationCanceledException)
        {
            // On cancellation, Word and ErrorMessage keep whatever state they had reached, and no
            // error message is shown.
            LogLoadDiagnostics(LogLevel.Information, opId, stableKey, $"LoadAsync CANCELED. ElapsedMs={totalStopwatch.ElapsedMilliseconds}");
        }
        catch (Exception exception)
        {
            // Any other failure clears the word and shows one generic message, whatever the cause
            // was.
            _logger.LogError(exception, "Failed to load word details for {StableKey}", stableKey);
            Word = null;
            ErrorMessage = "Language content database could not be loaded.";
            LogLoadDiagnostics(
                LogLevel.Error,
                opId,
                stableKey,
                $"LoadAsync FAILED. ElapsedMs={totalStopwatch.ElapsedMilliseconds}. Error={exception.GetType().Name}: {exception.Message}");
        }
        finally
        {
            // Runs on success, cancellation and failure alike, so the loading flag always ends
            // false after the try block is entered.
            IsLoading = false;
            LogLoadDiagnostics(
                LogLevel.Information,
                opId,
                stableKey,
                $"LoadAsync END. ElapsedMs={totalStopwatch.ElapsedMilliseconds}");
        }
    }

    [RelayCommand]
    private void ToggleReadingGroup(GraphemeReadingGroupPresentation? group)
    {
        // A null group parameter is ignored.
        group?.Toggle();
    }

    private async Task PlayPronunciationAsync()
    {
        LogDiagnostics(LogLevel.Information, "PlayPronunciationAsync invoked.");
        var reading = Word?.PrimaryReading;
        if (string.IsNullOrWhiteSpace(reading))
        {
            LogDiagnostics(LogLevel.Warning, "PlayPronunciationAsync skipped due to empty primary reading.");
            return;
        }

        LogDiagnostics(LogLevel.Information, $"PlayPronunciationAsync calling pronunciation service for StableKey={Word?.StableKey} ReadingLength={reading.Length}.");
        // The call uses a default token, so playback is not canceled through the command;
        // StopPronunciation is the separate way to end it.
        var result = await _pronunciationService.SpeakAsync(reading, default);
        LogDiagnostics(LogLevel.Information, $"PlayPronunciationAsync received result={result}.");
        // Only NoMatchingVoice notifies the view. Failed is only logged, and any other result is
        // ignored.
        if (result == PronunciationSpeakResult.NoMatchingVoice)
        {
            LogDiagnostics(LogLevel.Warning, "No matching voice available; requesting user message.");
            PronunciationMessageRequested?.Invoke(NoMatchingVoiceMessage);
        }
        else if (result == PronunciationSpeakResult.Failed)
        {
            _logger.LogWarning("Pronunciation playback failed for word {StableKey}", Word?.StableKey);
        }
    }

    public void StopPronunciation()
    {
        LogDiagnostics(LogLevel.Information, "StopPronunciation requested.");
        _pronunciationService.Stop();
        LogDiagnostics(LogLevel.Debug, "StopPronunciation completed.");
    }

    private void LogDiagnostics(LogLevel level, string message)
    {
        // The timestamp uses the round-trip "O" format, and the thread id shows which thread ran
        // each step.
        var line = $"[TTS][VM][Utc:{DateTimeOffset.UtcNow:O}][Thread:{Environment.CurrentManagedThreadId}] {message}";
        _logger.Log(level, line);
    }

    private void LogLoadDiagnostics(LogLevel level, string operationId, string stableKey, string message)
    {
        // The operation id and key let all lines from one load be correlated when several loads
        // overlap.
        var line = $"[WORD-DETAILS][VM][Utc:{DateTimeOffset.UtcNow:O}][Thread:{Environment.CurrentManagedThreadId}][OperationId:{operationId}][StableKey:{stableKey}] {message}";
        _logger.Log(level, line);
    }
}
