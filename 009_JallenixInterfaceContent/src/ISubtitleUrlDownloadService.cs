/*
 * Downloads a subtitle from a URL for a language code, returning a SubtitleDownloadResult.
 */
using Jallenix.Models.Content;

namespace Jallenix.Interface.Content;

public interface ISubtitleUrlDownloadService
{
    Task<SubtitleDownloadResult> DownloadAsync(string url, string languageCode,
        CancellationToken cancellationToken = default);
}
