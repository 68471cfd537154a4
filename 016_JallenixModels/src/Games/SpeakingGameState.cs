/*
 * States of a speaking exercise, from loading to result or error.
 */
namespace Jallenix.Models.Games;

public enum SpeakingGameState
{
    LoadingItem,
    PreparingReference,
    Ready,
    PlayingReference,
    Recording,
    Recognizing,
    Analyzing,
    Result,
    RecoverableError
}
