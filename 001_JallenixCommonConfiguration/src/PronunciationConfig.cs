/*
 * Pronunciation settings: a language code and a preferred region code, both empty by default.
 */
namespace Jallenix.Common.Configuration;

public sealed class PronunciationConfig
{
    public string LanguageCode { get; init; } = string.Empty;
    public string PreferredRegionCode { get; init; } = string.Empty;
}
