/*
 * String constants that name the built-in knowledge-retention quest and option.
 */
namespace Jallenix.Models.Quests;

public static class SystemQuestKeys
{
    public const string RetainKnowledge = "system:retain-knowledge";
    public const string RetainKnowledgeOption = "all-existing";
}
