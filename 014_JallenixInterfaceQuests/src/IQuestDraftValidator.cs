/*
 * Contract that asynchronously validates a quest draft and reports through a
 * QuestDraftValidationResult.
 */
using Jallenix.Models.Quests;

namespace Jallenix.Interface.Quests;

public interface IQuestDraftValidator
{
    Task<QuestDraftValidationResult> ValidateAsync(QuestDraft draft, CancellationToken cancellationToken);
}
