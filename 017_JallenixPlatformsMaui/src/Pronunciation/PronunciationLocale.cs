namespace Jallenix.Platforms.Maui.Pronunciation;

/// <summary>
/// A voice the text-to-speech engine offers; Language is a code such as "ja" and Country a region
/// such as "JP". Id names the voice to the engine that listed it.
/// </summary>
public sealed record PronunciationLocale(
    string Language,
    string? Country,
    string? Name,
    string? Id);
