/*
 * Contract that asynchronously resolves a quest draft into a QuestDraftResolutionResult.
 */
using Jallenix.Models.Quests;

namespace Jallenix.Interface.Quests;

public interface IQuestDraftResolver
{
    Task<QuestDraftResolutionResult> ResolveAsync(QuestDraft draft, CancellationToken cancellationToken);
}
