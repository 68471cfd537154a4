/*
 * Validation issue levels for a quest draft; Warning is zero.
 */
namespace Jallenix.Models.Quests;

public enum QuestDraftValidationSeverity
{
    Warning,
    Error
}
