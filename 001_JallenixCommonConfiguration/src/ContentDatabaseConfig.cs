/*
 * Names the packaged assets and installed files for the core and language-content databases. Each
 * name defaults to an empty string unless configuration sets it.
 */
namespace Jallenix.Common.Configuration;

public sealed class ContentDatabaseConfig
{
    public string CorePackagedAssetName { get; init; } = string.Empty;
    public string LanguageContentPackagedAssetName { get; init; } = string.Empty;
    public string InstalledCoreFileName { get; init; } = string.Empty;
    public string InstalledLanguageContentFileName { get; init; } = string.Empty;
}
