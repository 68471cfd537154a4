namespace Jallenix.Models.Content;

/// <summary>
/// Record equality compares all strings ordinally, including the path; SourceUrl is
/// set when the file came from a URL.
/// </summary>
public sealed record SubtitleDownloadResult(
    string FilePath,
    string FileName,
    string LanguageCode,
    string? SourceUrl = null
);
