namespace Jallenix.Models.Content;

/// <summary>
/// Record equality compares all three strings ordinally, including the path.
/// </summary>
public sealed record SubtitleDownloadResult(
    string FilePath,
    string FileName,
    string LanguageCode
);
