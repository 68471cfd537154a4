/*
 * Immutable media item with an identifier, optional year, a subtitle availability flag and its
 * seasons.
 */
namespace Jallenix.Models.Content;

public sealed record MediaFeature(
    long FeatureId,
    MediaFeatureType Type,
    string Title,
    int? Year,
    string ImageUrl,
    bool HasTargetLanguageSubtitles,
    IReadOnlyList<MediaSeason> Seasons
);
