/*
 * Holds app-wide settings in init-only properties, which are fixed once the object is constructed.
 */
namespace Jallenix.Common.Configuration;

public sealed class AppConfig
{
    public string LearnerLanguageCode { get; init; } = "en";
    public OpenSubtitlesConfig OpenSubtitles { get; init; } = new OpenSubtitlesConfig();
}
