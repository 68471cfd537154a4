/*
 * Which side of a review pair is shown as the prompt.
 */
namespace Jallenix.Models.Games;

public enum JallenixReviewPromptDirection
{
    PromptToAnswer,
    AnswerToPrompt
}
