namespace Jallenix.Models.Content;

/// <summary>
/// FeatureId identifies the episode itself, so its subtitles are downloaded by that id.
/// </summary>
public sealed record MediaEpisode(
    int EpisodeNumber,
    string? Title,
    long FeatureId
);
