namespace Jallenix.Models.Content;

/// <summary>
/// RelativePath is relative to the content package for database assets and absolute for images the
/// catalog has copied into app data.
/// </summary>
public sealed record ContentAssetReference(
    string RelativePath,
    string MimeType,
    string RoleCode,
    int SortOrder);
