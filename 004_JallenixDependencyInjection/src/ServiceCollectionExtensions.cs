/*
 * Fills the container with configuration objects, database services, repositories, quest and
 * learning services, game services and view models, then returns it for chaining. Many concrete
 * types are registered once as themselves and then exposed under several interfaces through
 * factories that resolve that concrete registration, so every such interface shares one instance
 * and its state. Several factories pull optional services with GetService, which yields null when
 * nothing registered them. Registration order matters only where a service type is registered more
 * than once, because factories run when services are resolved, not here.
 */
using Jallenix.Common.Configuration;
using Jallenix.Data.Dictionary;
using Jallenix.Data.Games;
using Jallenix.Data.Learning;
using Jallenix.Data.Quests;
using Jallenix.Database;
using Jallenix.Dictionary;
using Jallenix.Games;
using Jallenix.Japanese;
using Jallenix.Interface.Data.Dictionary;
using Jallenix.Interface.Data.Games;
using Jallenix.Interface.Data.Learning;
using Jallenix.Interface.Data.Quests;
using Jallenix.Interface.Database;
using Jallenix.Interface.Dictionary;
using Jallenix.Interface.Games;
using Jallenix.Interface.Content;
using Jallenix.Interface.Learning;
using Jallenix.Interface.Platform.Pronunciation;
using Jallenix.Interface.Platform.Preferences;
using Jallenix.Interface.Quests;
using Jallenix.Learning;
using Jallenix.OpenSubtitles;
using Jallenix.Quests;
using Jallenix.ViewModels.Dictionary;
using Jallenix.ViewModels.Games;
using Jallenix.ViewModels.Home;
using Jallenix.ViewModels.Profile;
using Jallenix.ViewModels.Study;
using Jallenix.ViewModels.Quests;
using Jallenix.Models.Quests;
using Microsoft.Extensions.DependencyInjection;

namespace Jallenix.DependencyInjection;

/// <summary>
/// Registers the shared application services.
/// </summary>
public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Adds shared JALLENIX application services to the dependency container.
    /// </summary>
    /// <param name="services">The services container that should receive the JALLENIX registrations.</param>
    /// <param name="appConfig">The application configuration exposed through dependency injection.</param>
    /// <param name="contentDatabaseConfig">The content database configuration exposed through dependency injection.</param>
    /// <param name="learnerConfig">The learner database configuration exposed through dependency injection.</param>
    /// <param name="searchPresentationConfig">Shared presentation limits and labels resolved before services are registered.</param>
    /// <param name="questDatabaseConfig">The quest database configuration exposed through dependency injection.</param>
    /// <returns>The same services container to permit chained registration calls.</returns>
    public static IServiceCollection AddJallenix(
        this IServiceCollection services,
        AppConfig appConfig,
        ContentDatabaseConfig contentDatabaseConfig,
        LearnerConfig learnerConfig,
        SearchPresentationConfig searchPresentationConfig,
        QuestDatabaseConfig? questDatabaseConfig = null)
    {
        // Only these five are checked, because questDatabaseConfig may be null and is replaced
        // with a default further down.
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(appConfig);
        ArgumentNullException.ThrowIfNull(contentDatabaseConfig);
        ArgumentNullException.ThrowIfNull(learnerConfig);
        ArgumentNullException.ThrowIfNull(searchPresentationConfig);

        // Passing instances registers them as they are, so consumers receive these exact objects,
        // and the container does not dispose instances it did not create.
        services.AddSingleton(appConfig);
        services.AddSingleton(contentDatabaseConfig);
        services.AddSingleton(learnerConfig);
        services.AddSingleton(searchPresentationConfig);
        // A null questDatabaseConfig falls back to a default-constructed QuestDatabaseConfig.
        services.AddSingleton(questDatabaseConfig ?? new QuestDatabaseConfig());
        var openSubtitlesConfig = appConfig.OpenSubtitles;
        services.AddSingleton(openSubtitlesConfig);
        // The Uri is built while registering, so an empty or relative BaseUrl throws here rather
        // than at first use; this single HttpClient is what any constructor asking for a plain
        // HttpClient receives.
        services.AddSingleton(new HttpClient { BaseAddress = new Uri(openSubtitlesConfig.BaseUrl) });
        services.AddSingleton<Jallenix.Interface.Content.ISubtitleSourceService, OpenSubtitlesService>();
        // These pacing values are fixed in code rather than read from any of the configuration
        // objects.
        services.AddSingleton(new QuestPracticePacing(GlobalWindowSize: 5, IntroductionMasteryPercent: 20));
        services.AddSingleton<IContentDatabaseService, ContentDatabaseService>();
        services.AddSingleton<LearnerDatabaseProvisioner>();
        // LearnerDatabaseService is registered as itself and both interfaces forward to it, so
        // database access and backup share one instance; mapping each interface to the type
        // separately would create two.
        services.AddSingleton<LearnerDatabaseService>();
        services.AddSingleton<ILearnerDatabaseService>(provider => provider.GetRequiredService<LearnerDatabaseService>());
        services.AddSingleton<ILearnerDatabaseBackupService>(provider => provider.GetRequiredService<LearnerDatabaseService>());
        services.AddSingleton<ILearnerProfileRepository, SqliteLearnerProfileRepository>();
        services.AddSingleton<ILearnerProgressRepository, SqliteLearnerProgressRepository>();
        services.AddSingleton<ILearnerExampleRepository, SqliteLearnerExampleRepository>();
        services.AddSingleton<IQuestDatabaseService, QuestDatabaseService>();
        // The same forwarding applies here: IQuestRepository and IUserQuestRepository both resolve
        // to one SqliteQuestRepository.
        services.AddSingleton<SqliteQuestRepository>();
        services.AddSingleton<IQuestRepository>(provider => provider.GetRequiredService<SqliteQuestRepository>());
        services.AddSingleton<IUserQuestRepository>(provider => provider.GetRequiredService<SqliteQuestRepository>());
        services.AddSingleton<ILearnerQuestRepository, SqliteLearnerQuestRepository>();
        // Each notification class pairs a subscriber interface with a publisher interface on one
        // instance, so events published through one reach listeners on the other; separate
        // instances would silently lose them.
        services.AddSingleton<LearningItemActivationNotifications>();
        services.AddSingleton<Jallenix.Interface.Learning.ILearningItemActivationNotifications>(provider => provider.GetRequiredService<LearningItemActivationNotifications>());
        services.AddSingleton<ILearningItemActivationPublisher>(provider => provider.GetRequiredService<LearningItemActivationNotifications>());
        services.AddSingleton<QuestSelectionNotifications>();
        services.AddSingleton<Jallenix.Interface.Quests.IQuestSelectionNotifications>(provider => provider.GetRequiredService<QuestSelectionNotifications>());
        services.AddSingleton<Jallenix.Interface.Quests.IQuestSelectionChangePublisher>(provider => provider.GetRequiredService<QuestSelectionNotifications>());
        // QuestService backs IQuestService here and ILearningResultCommittedHandler further down,
        // both through this one registration.
        services.AddSingleton<QuestService>();
        services.AddSingleton<IQuestService>(provider => provider.GetRequiredService<QuestService>());
        services.AddSingleton<IQuestSettingsService, QuestSettingsService>();
        services.AddSingleton<Jallenix.Interface.Content.ISubtitleTextParser, SrtSubtitleTextParser>();
        services.AddSingleton<Jallenix.Interface.Content.ITextTokenizer, KuromojiJapaneseTokenizer>();
        services.AddSingleton<Jallenix.Interface.Content.IGrammarPhraseAnalyzer, JapaneseGrammarPhraseAnalyzer>();
        services.AddSingleton<ISubtitleQuestImportService, SubtitleQuestImportService>();
        services.AddSingleton<ISubtitleUrlDownloadService, SubtitleUrlDownloadService>();
        services.AddSingleton<ILearningResultCommittedHandler>(provider => provider.GetRequiredService<QuestService>());
        // Each call adds another IGameDefinition; resolving IEnumerable<IGameDefinition> yields
        // all eight in this order, while resolving a single IGameDefinition yields only the last,
        // WriteItGameDefinition.
        services.AddSingleton<IGameDefinition, JallenixDrillGameDefinition>();
        services.AddSingleton<IGameDefinition, FlashcardsGameDefinition>();
        services.AddSingleton<IGameDefinition, JallenixReviewGameDefinition>();
        services.AddSingleton<IGameDefinition, JallenixMatchGameDefinition>();
        services.AddSingleton<IGameDefinition, JallenixMathGameDefinition>();
        services.AddSingleton<IGameDefinition, JallenixTalkGameDefinition>();
        services.AddSingleton<IGameDefinition, SpellItGameDefinition>();
        services.AddSingleton<IGameDefinition, WriteItGameDefinition>();
        services.AddSingleton<IGameCatalog, GameCatalog>();
        services.AddSingleton<IPracticeProvider, QuestPracticeProvider>();
        services.AddSingleton<IDistractorContentRepository, SqliteDistractorContentRepository>();
        // A factory is needed to pass Random.Shared and the nullable optional services.
        // IPronunciationService and IGamePreferences are not registered in this method, so they
        // are null unless the host adds them. TimeProvider is required and registered further
        // down, which works because the factory runs only on resolution.
        services.AddSingleton(provider => new PracticeItemSelector(
            provider.GetRequiredService<IPracticeProvider>(),
            provider.GetRequiredService<TimeProvider>(),
            Random.Shared,
            provider.GetService<IPronunciationService>(),
            provider.GetRequiredService<IDistractorContentRepository>(),
            provider.GetService<IQuestSelectionNotifications>(),
            provider.GetService<Jallenix.Interface.Learning.ILearningItemActivationNotifications>(),
            provider.GetService<IGamePreferences>()));
        // Selection and the queue are served by the same PracticeItemSelector instance.
        services.AddSingleton<IPracticeItemSelector>(provider => provider.GetRequiredService<PracticeItemSelector>());
        services.AddSingleton<Jallenix.Interface.Games.IPracticeSelectionQueue>(provider => provider.GetRequiredService<PracticeItemSelector>());
        // DistractorService requires the selection queue, so resolving it also builds
        // PracticeItemSelector; its IPronunciationNormalizer comes from the speech matcher
        // registered below.
        services.AddSingleton(provider => new DistractorService(
            provider.GetRequiredService<IDistractorContentRepository>(),
            provider.GetRequiredService<ILearnerProgressRepository>(),
            provider.GetRequiredService<IQuestService>(),
            provider.GetRequiredService<IPronunciationNormalizer>(),
            provider.GetRequiredService<Jallenix.Interface.Games.IPracticeSelectionQueue>()));
        // As with QuestService, one DistractorService acts both as the distractor source and as a
        // learning-evidence handler.
        services.AddSingleton<IDistractorService>(provider => provider.GetRequiredService<DistractorService>());
        services.AddSingleton<ILearningEvidenceCommittedHandler>(provider => provider.GetRequiredService<DistractorService>());
        services.AddSingleton<IFastFlashGameService, FastFlashGameService>();
        services.AddSingleton<IJallenixReviewGameService, JallenixReviewGameService>();
        services.AddSingleton<IJallenixMatchGameService, JallenixMatchGameService>();
        services.AddSingleton<INumeralSystemProvider, JapaneseNumeralSystemProvider>();
        services.AddSingleton<IJallenixMathGameService, JallenixMathGameService>();
        services.AddSingleton<Jallenix.Interface.Games.ISpeakingGameService, SpeakingGameService>();
        // The eligibility classes are registered only by concrete type, so they reach only
        // constructors that ask for that class.
        services.AddSingleton<SpeakingCandidateEligibility>();
        services.AddSingleton<Jallenix.Interface.Games.ISpellingFormProvider, JapaneseSpellingFormProvider>();
        services.AddSingleton<SpellItCandidateEligibility>();
        services.AddSingleton<ISpellItGameService, SpellItGameService>();
        services.AddSingleton<IWritingGameContentRepository, SqliteWritingGameContentRepository>();
        services.AddSingleton<IWriteItGameService, WriteItGameService>();
        services.AddSingleton<Jallenix.Interface.Games.IPronunciationAnalyzer, Jallenix.Games.PronunciationAnalyzer>();
        // The matcher serves as both ISpeechRecognitionMatcher and IPronunciationNormalizer
        // through one instance.
        services.AddSingleton<Jallenix.Japanese.JapaneseSpeechRecognitionMatcher>();
        services.AddSingleton<Jallenix.Interface.Games.ISpeechRecognitionMatcher>(provider =>
            provider.GetRequiredService<Jallenix.Japanese.JapaneseSpeechRecognitionMatcher>());
        services.AddSingleton<Jallenix.Interface.Games.IPronunciationNormalizer>(provider =>
            provider.GetRequiredService<Jallenix.Japanese.JapaneseSpeechRecognitionMatcher>());
        // This is a plain AddSingleton, so if AddJallenixMarketplace ran first, two registrations
        // exist and single resolution takes this later one. Both are TimeProvider.System.
        services.AddSingleton(TimeProvider.System);
        services.AddSingleton<ILearningService, LearningService>();
        services.AddSingleton<ICurrentLearnerService, CurrentLearnerService>();
        services.AddSingleton<IGraphemeRepository, SqliteGraphemeRepository>();
        services.AddSingleton<ILexemeRepository, SqliteLexemeRepository>();
        services.AddSingleton<IDictionarySearchService, DictionarySearchService>();
        // Singleton view models keep their state for the container's lifetime and are shared by
        // every consumer; transient ones, such as the details and game pages, are created fresh on
        // each resolution.
        services.AddSingleton<SearchViewModel>();
        services.AddTransient<WordDetailsViewModel>();
        services.AddTransient<GraphemeDetailsViewModel>();
        services.AddSingleton<HomeViewModel>();
        services.AddSingleton<QuestsViewModel>();
        services.AddTransient<QuestSettingsViewModel>();
        services.AddTransient<BuildQuestViewModel>();
        services.AddTransient<FastFlashViewModel>();
        services.AddTransient<JallenixReviewViewModel>();
        services.AddTransient<JallenixMatchViewModel>();
        services.AddTransient<JallenixMathViewModel>();
        services.AddTransient<JallenixDrillViewModel>();
        services.AddTransient<JallenixTalkViewModel>();
        services.AddTransient<SpellItViewModel>();
        services.AddTransient<WriteItViewModel>();
        services.AddTransient<StudyViewModel>();
        services.AddSingleton<UserProfileViewModel>();
        // Returning the same collection allows chaining, for example with AddJallenixMarketplace.
        return services;
    }
}
