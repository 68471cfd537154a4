namespace Jallenix.Interface.Platform.Pronunciation;

/// <summary>
/// Outcome values of a speak request, which tell a missing voice apart from a general failure.
/// </summary>
public enum PronunciationSpeakResult
{
    Success,
    NoMatchingVoice,
    Failed,
}
