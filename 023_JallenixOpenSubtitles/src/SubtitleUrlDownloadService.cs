using Jallenix.Interface.Content;
using Jallenix.Interface.Platform.Storage;
using Jallenix.Models.Content;

namespace Jallenix.OpenSubtitles;

/// <summary>
/// Downloads a subtitle file from an http(s) URL and saves it as UTF-8 under app data, named from
/// the response's Content-Disposition or else the URL's last segment.
/// </summary>
public sealed class SubtitleUrlDownloadService(HttpClient httpClient, IApplicationStorage storage) : ISubtitleUrlDownloadService
{
    public async Task<SubtitleDownloadResult> DownloadAsync(string url, string languageCode, CancellationToken cancellationToken = default)
    {
        // Only absolute http(s) URLs are taken; a relative one would resolve against the shared
        // client's subtitle API address.
        if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out Uri? uri) || uri.Scheme is not ("http" or "https"))
        {
            throw new ArgumentException("Enter an http or https link to a subtitle file.");
        }

        using HttpResponseMessage response = await httpClient.GetAsync(uri, cancellationToken);
        string fileName = SubtitleFiles.Name(response.Content.Headers.ContentDisposition?.FileName?.Trim('"') ?? Uri.UnescapeDataString(Path.GetFileName(uri.AbsolutePath)), "subtitle.srt");
        return new SubtitleDownloadResult(await SubtitleFiles.SaveAsync(storage, response, fileName, cancellationToken), fileName, languageCode, url);
    }
}
