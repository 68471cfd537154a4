/*
 * Speech recognition outcome with primary text and alternatives; the defaults mark it available,
 * final and error-free.
 */
namespace Jallenix.Models.Games;

public sealed record SpeechRecognitionResult(
    string PrimaryText,
    IReadOnlyList<SpeechRecognitionCandidate> Candidates,
    bool IsAvailable = true,
    string? ErrorMessage = null,
    bool IsFinal = true);
