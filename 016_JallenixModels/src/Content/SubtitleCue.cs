/*
 * Subtitle line record holding the text shown between the Start and End times.
 */
namespace Jallenix.Models.Content;

public sealed record SubtitleCue(TimeSpan Start, TimeSpan End, string Text);
