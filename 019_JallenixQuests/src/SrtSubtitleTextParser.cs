/*
 * Reads an SRT file and turns it into timed cues: lines are gathered per blank-line-separated
 * block, a timing line sets the block's start and end, and each finished block is stripped of
 * tags, HTML entities and leading parenthesized annotations. Annotations met along the way are
 * collected as speaker names, and only after the whole file is read are those names removed from
 * every cue, so a name first seen late still disappears from earlier cues. Cues left empty are
 * dropped, and ParseAsync returns only their text.
 */
using System.Net;
using System.Text.RegularExpressions;
using Jallenix.Interface.Content;
using Jallenix.Models.Content;

namespace Jallenix.Quests;

/// <summary>
/// Parses SRT text into timed cues without renderer markup or speaker-name cues.
/// </summary>
public sealed partial class SrtSubtitleTextParser : ISubtitleTextParser
{
    public async Task<IReadOnlyList<string>> ParseAsync(
        string filePath,
        CancellationToken cancellationToken = default)
    {
        var cues = await ParseCuesAsync(filePath, cancellationToken).ConfigureAwait(false);
        return cues.Select(cue => cue.Text).ToArray();
    }

    public async Task<IReadOnlyList<SubtitleCue>> ParseCuesAsync(
        string filePath,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);

        var lines = await File.ReadAllLinesAsync(filePath, cancellationToken).ConfigureAwait(false);
        var rawCues = new List<(TimeSpan Start, TimeSpan End, string Text)>();
        var speakerNames = new HashSet<string>(StringComparer.Ordinal);
        var currentLines = new List<string>();
        var currentStart = TimeSpan.Zero;
        var currentEnd = TimeSpan.Zero;
        var timed = false;

        // Appending one empty line forces the last block through AddCue even when the file does
        // not end with a blank line.
        foreach (var rawLine in lines.Append(string.Empty))
        {
            var line = rawLine.Trim();
            if (line.Length == 0)
            {
                AddCue(rawCues, currentLines, speakerNames, currentStart, currentEnd);
                // Resetting here means a block that never had a timing line is emitted with zero
                // start and end.
                currentStart = currentEnd = TimeSpan.Zero;
                timed = false;
                continue;
            }

            if (TryParseTiming(line, out var start, out var end))
            {
                currentStart = start;
                currentEnd = end;
                timed = true;
            }
            // Only a numeric line before the timing line is a cue index; after it, a number is text.
            else if (currentLines.Count > 0 || timed || !int.TryParse(line, out _))
            {
                currentLines.Add(line);
            }
        }

        // Speaker names are removed only now, because the set is complete only once every block
        // has been cleaned.
        return rawCues
            .Select(cue => new SubtitleCue(cue.Start, cue.End, RemoveSpeakerNames(cue.Text, speakerNames)))
            .Where(cue => cue.Text.Length > 0)
            .ToArray();
    }

    private static void AddCue(
        List<(TimeSpan Start, TimeSpan End, string Text)> cues,
        List<string> lines,
        ISet<string> speakerNames,
        TimeSpan start,
        TimeSpan end)
    {
        if (lines.Count == 0) return;
        // Tags are stripped before entities are decoded, so an encoded "&lt;b&gt;" survives as the
        // literal text "<b>" instead of being removed.
        var rawLines = lines.Select(line => CleanLine(WebUtility.HtmlDecode(TagRegex().Replace(line, string.Empty)), speakerNames));
        var rawCue = string.Join(' ', rawLines.Where(line => line.Length > 0)).Trim();
        if (rawCue.Length > 0)
        {
            cues.Add((start, end, rawCue));
        }
        lines.Clear();
    }

    private static bool TryParseTiming(string line, out TimeSpan start, out TimeSpan end)
    {
        start = end = TimeSpan.Zero;
        var match = TimingRegex().Match(line);
        return match.Success
               && TryParseTimestamp(match.Groups["start"].Value, out start)
               && TryParseTimestamp(match.Groups["end"].Value, out end);
    }

    private static bool TryParseTimestamp(string value, out TimeSpan result)
    {
        result = TimeSpan.Zero;
        // Dots become commas so both separators split alike: "00:01:02.500" gives 00, 01, 02, 500,
        // which is 1 minute 2.5 seconds.
        var parts = value.Replace('.', ',').Split([':', ',']);
        return parts.Length == 4
               && int.TryParse(parts[0], out var hours)
               && int.TryParse(parts[1], out var minutes)
               && int.TryParse(parts[2], out var seconds)
               && int.TryParse(parts[3], out var milliseconds)
               && (result = new TimeSpan(0, hours, minutes, seconds, milliseconds)) >= TimeSpan.Zero;
    }

    private static string CleanLine(string line, ISet<string> speakerNames)
    {
        var cleaned = line.Trim();
        while (TryTakeLeadingAnnotation(cleaned, out var annotation, out var remainder))
        {
            // Kana readings are removed from the annotation first, so the stored name matches the
            // cue text after its own readings are removed.
            var name = InlineReadingRegex().Replace(annotation, string.Empty).Trim();
            if (name.Length > 0)
            {
                speakerNames.Add(name);
            }
            cleaned = remainder.TrimStart();
        }

        return InlineReadingRegex().Replace(cleaned, string.Empty).Trim();
    }

    private static bool TryTakeLeadingAnnotation(string value, out string annotation, out string remainder)
    {
        annotation = remainder = string.Empty;
        // Both ASCII and full-width parentheses open an annotation, and a lone "(" is too short to
        // count.
        if (value.Length < 2 || value[0] is not ('(' or '（')) return false;

        var depth = 0;
        // Depth counting handles nesting: "(A(b)) hi" yields annotation "A(b)" and remainder "
        // hi". An unclosed parenthesis returns false, leaving the line unchanged.
        for (var index = 0; index < value.Length; index++)
        {
            if (value[index] is '(' or '（') depth++;
            else if (value[index] is ')' or '）') depth--;
            if (depth != 0) continue;

            annotation = value[1..index];
            remainder = value[(index + 1)..];
            return true;
        }

        return false;
    }

    private static string RemoveSpeakerNames(string cue, IReadOnlyCollection<string> speakerNames)
    {
        var result = cue;
        // Longest names go first so a shorter name inside a longer one cannot break it: with "Ken"
        // and "Kenta", removing "Ken" first would leave a stray "ta".
        foreach (var name in speakerNames.OrderByDescending(name => name.Length))
        {
            result = result.Replace(name, string.Empty, StringComparison.Ordinal);
        }
        return WhitespaceRegex().Replace(result, " ").Trim();
    }

    [GeneratedRegex("<[^>]+>")]
    private static partial Regex TagRegex();

    /// <summary>
    /// Matches a kana-only group directly after a letter, so "漢字(かんじ)" becomes "漢字"; a reading at
    /// the very start of a line has no preceding letter and is not matched.
    /// </summary>
    [GeneratedRegex(@"(?<=[\p{L}])\([\p{IsHiragana}\p{IsKatakana}ー]+\)")]
    private static partial Regex InlineReadingRegex();

    [GeneratedRegex(@"\s+")]
    private static partial Regex WhitespaceRegex();

    /// <summary>
    /// Anchored at the line start and open at the end, so anything after the end timestamp, such as
    /// position settings, is ignored; hours may have one or two digits.
    /// </summary>
    [GeneratedRegex(@"^(?<start>\d{1,2}:\d{2}:\d{2}[,.]\d{3})\s*-->\s*(?<end>\d{1,2}:\d{2}:\d{2}[,.]\d{3})")]
    private static partial Regex TimingRegex();
}
