namespace Jallenix.Common.Configuration;

public sealed class OpenSubtitlesConfig
{
    /// <summary>
    /// Must stay an absolute URI ending in '/', because AddJallenix builds an HttpClient from it and
    /// request paths are relative to it.
    /// </summary>
    public string BaseUrl { get; init; } = "https://api.opensubtitles.com/api/v1/";
    /// <summary>
    /// Empty by default, which leaves the subtitle source unconfigured.
    /// </summary>
    public string ApiKey { get; init; } = string.Empty;
    public string UserAgent { get; init; } = "Jallenix v1.0";
}
