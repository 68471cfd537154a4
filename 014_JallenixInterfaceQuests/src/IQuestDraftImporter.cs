/*
 * Contract that imports a quest draft for one learner profile and returns a
 * QuestDraftImportResult.
 */
using Jallenix.Models.Quests;

namespace Jallenix.Interface.Quests;

public interface IQuestDraftImporter
{
    Task<QuestDraftImportResult> ImportAsync(
        Guid learnerProfileId,
        QuestDraft draft,
        CancellationToken cancellationToken);
}
