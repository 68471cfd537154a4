/*
 * Three kinds of media item; default value zero is Movie.
 */
namespace Jallenix.Models.Content;

public enum MediaFeatureType
{
    Movie,
    TvShow,
    Episode
}
