namespace Jallenix.Interface.Games;

public interface ISpeechRecognitionMatcher
{
    /// <summary>
    /// Normalises recognised speech text so it can be matched.
    /// </summary>
    string Normalize(string text);
}
