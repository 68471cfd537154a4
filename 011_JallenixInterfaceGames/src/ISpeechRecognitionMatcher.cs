namespace Jallenix.Interface.Games;

public interface ISpeechRecognitionMatcher
{
    /// <summary>
    /// Normalises recognised speech text so it can be matched.
    /// </summary>
    string Normalize(string text);

    /// <summary>
    /// True when a final result says one of the expected readings.
    /// </summary>
    bool IsMatch(IReadOnlyCollection<string> expectedReadings, Models.Games.SpeechRecognitionResult recognition);
}
