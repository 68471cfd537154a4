/*
 * Turns a downloaded subtitle into a quest under a display name, with an optional source identity.
 */
using Jallenix.Models.Content;

namespace Jallenix.Interface.Content;

public interface ISubtitleQuestImportService
{
    Task<ImportedQuestResult> ImportAsync(SubtitleDownloadResult subtitle, string displayName, string? sourceIdentity = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The default body ignores the English subtitle and forwards to ImportAsync, so implementers
    /// that don't override it produce a single-language import.
    /// </summary>
    Task<ImportedQuestResult> ImportBilingualAsync(SubtitleDownloadResult subtitle, SubtitleDownloadResult englishSubtitle,
        string displayName, string? sourceIdentity = null, CancellationToken cancellationToken = default)
        => ImportAsync(subtitle, displayName, sourceIdentity, cancellationToken);
}
