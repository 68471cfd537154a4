namespace Jallenix.Models.Content;

/// <summary>
/// Record equality compares Episodes by list reference, not by the episodes it holds.
/// </summary>
public sealed record MediaSeason(
    int SeasonNumber,
    IReadOnlyList<MediaEpisode> Episodes
);
