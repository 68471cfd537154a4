/*
 * Searches for media features by query and language, then downloads the best subtitle for a
 * feature id in that language.
 */
using Jallenix.Models.Content;

namespace Jallenix.Interface.Content;

public interface ISubtitleSourceService
{
    /// <summary>
    /// Reports whether this source is set up for use.
    /// </summary>
    bool IsConfigured { get; }

    Task<IReadOnlyList<MediaFeature>> SearchAsync(string query, string languageCode,
        CancellationToken cancellationToken = default);

    Task<SubtitleDownloadResult> DownloadBestSubtitleAsync(long featureId, string languageCode,
        CancellationToken cancellationToken = default);
}
