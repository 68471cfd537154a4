/*
 * One recognized text alternative; confidence stays null unless supplied.
 */
namespace Jallenix.Models.Games;

public sealed record SpeechRecognitionCandidate(
    string Text,
    float? Confidence = null);
