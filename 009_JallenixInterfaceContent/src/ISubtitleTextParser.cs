/*
 * Parses a subtitle file at a path into text lines, with a cue-returning variant built on top.
 */
using Jallenix.Models.Content;

namespace Jallenix.Interface.Content;

public interface ISubtitleTextParser
{
    Task<IReadOnlyList<string>> ParseAsync(string filePath, CancellationToken cancellationToken = default);

    /// <summary>
    /// The default body wraps each parsed line in a SubtitleCue whose two TimeSpan values are zero,
    /// so timing is lost unless an implementer overrides it.
    /// </summary>
    async Task<IReadOnlyList<SubtitleCue>> ParseCuesAsync(string filePath, CancellationToken cancellationToken = default)
        => (await ParseAsync(filePath, cancellationToken)).Select(text => new SubtitleCue(TimeSpan.Zero, TimeSpan.Zero, text)).ToArray();
}
