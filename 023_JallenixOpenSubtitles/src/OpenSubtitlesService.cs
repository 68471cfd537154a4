using System.Globalization;
using System.Net.Http.Json;
using System.Text.Json;
using Jallenix.Common.Configuration;
using Jallenix.Interface.Content;
using Jallenix.Interface.Platform.Storage;
using Jallenix.Models.Content;

namespace Jallenix.OpenSubtitles;

/// <summary>
/// Searches films and shows and downloads their subtitles through the OpenSubtitles REST API v1 at
/// the client's base address (OpenSubtitlesConfig.BaseUrl). Api-Key and User-Agent go on each
/// request, since the HttpClient is shared.
/// </summary>
public sealed class OpenSubtitlesService(HttpClient httpClient, OpenSubtitlesConfig config, IApplicationStorage storage) : ISubtitleSourceService
{
    public bool IsConfigured => !string.IsNullOrWhiteSpace(config.ApiKey);

    /// <summary>
    /// Lists the features whose title matches the query, shows with their seasons and episodes;
    /// HasTargetLanguageSubtitles tells whether the feature has subtitles in the given language.
    /// </summary>
    public async Task<IReadOnlyList<MediaFeature>> SearchAsync(string query, string languageCode, CancellationToken cancellationToken = default)
    {
        using JsonDocument json = await SendAsync(HttpMethod.Get, $"features?query={Uri.EscapeDataString(query.Trim().ToLowerInvariant())}", null, cancellationToken);
        return json.RootElement.GetProperty("data").EnumerateArray().Select(item => ToFeature(item.GetProperty("attributes"), languageCode)).ToArray();
    }

    private static MediaFeature ToFeature(JsonElement feature, string languageCode) => new(
        ReadId(feature.GetProperty("feature_id")),
        feature.GetProperty("feature_type").GetString() switch { "Tvshow" => MediaFeatureType.TvShow, "Episode" => MediaFeatureType.Episode, _ => MediaFeatureType.Movie },
        feature.GetProperty("title").GetString() ?? "",
        feature.TryGetProperty("year", out JsonElement year) && int.TryParse(year.ToString(), CultureInfo.InvariantCulture, out int value) ? value : null,
        feature.TryGetProperty("img_url", out JsonElement image) && image.ValueKind == JsonValueKind.String ? image.GetString()! : "",
        feature.TryGetProperty("subtitles_counts", out JsonElement counts) && counts.TryGetProperty(languageCode, out JsonElement count) && count.GetInt32() > 0,
        feature.TryGetProperty("seasons", out JsonElement seasons) && seasons.ValueKind == JsonValueKind.Array
            ? seasons.EnumerateArray().Select(season => new MediaSeason(
                season.GetProperty("season_number").GetInt32(),
                season.GetProperty("episodes").EnumerateArray().Select(episode => new MediaEpisode(
                    episode.GetProperty("episode_number").GetInt32(),
                    episode.TryGetProperty("title", out JsonElement title) ? title.GetString() : null,
                    ReadId(episode.GetProperty("feature_id")))).ToArray())).ToArray()
            : []);

    /// <summary>
    /// Downloads the most downloaded subtitle file of the feature in the language and saves it as
    /// UTF-8 under app data; throws InvalidOperationException when the feature has none.
    /// </summary>
    public async Task<SubtitleDownloadResult> DownloadBestSubtitleAsync(long featureId, string languageCode, CancellationToken cancellationToken = default)
    {
        long fileId;
        using (JsonDocument subtitles = await SendAsync(HttpMethod.Get, $"subtitles?id={featureId}&languages={Uri.EscapeDataString(languageCode.ToLowerInvariant())}", null, cancellationToken))
        {
            JsonElement best = subtitles.RootElement.GetProperty("data").EnumerateArray().Select(item => item.GetProperty("attributes"))
                .Where(subtitle => subtitle.GetProperty("files").GetArrayLength() > 0)
                .OrderByDescending(subtitle => subtitle.GetProperty("download_count").GetInt64())
                .FirstOrDefault();
            fileId = best.ValueKind == JsonValueKind.Undefined
                ? throw new InvalidOperationException($"No '{languageCode}' subtitle was found for this title.")
                : ReadId(best.GetProperty("files")[0].GetProperty("file_id"));
        }

        using JsonDocument download = await SendAsync(HttpMethod.Post, "download", JsonContent.Create(new { file_id = fileId }), cancellationToken);
        using HttpResponseMessage file = await httpClient.GetAsync(download.RootElement.GetProperty("link").GetString(), cancellationToken);
        string fileName = SubtitleFiles.Name(download.RootElement.GetProperty("file_name").GetString(), $"{featureId}.{languageCode}.srt");
        return new SubtitleDownloadResult(await SubtitleFiles.SaveAsync(storage, file, fileName, cancellationToken), fileName, languageCode);
    }

    private async Task<JsonDocument> SendAsync(HttpMethod method, string path, HttpContent? content, CancellationToken cancellationToken)
    {
        using HttpRequestMessage request = new(method, path) { Content = content };
        request.Headers.Add("Api-Key", config.ApiKey);
        request.Headers.TryAddWithoutValidation("User-Agent", config.UserAgent);
        using HttpResponseMessage response = await httpClient.SendAsync(request, cancellationToken);
        response.EnsureSuccessStatusCode();
        return await JsonDocument.ParseAsync(await response.Content.ReadAsStreamAsync(cancellationToken), cancellationToken: cancellationToken);
    }

    /// <summary>
    /// The API gives ids as numbers in some places and as strings in others.
    /// </summary>
    private static long ReadId(JsonElement value)
        => value.ValueKind == JsonValueKind.String ? long.Parse(value.GetString()!, CultureInfo.InvariantCulture) : value.GetInt64();
}
