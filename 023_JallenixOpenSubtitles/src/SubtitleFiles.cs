using Jallenix.Interface.Platform.Storage;

namespace Jallenix.OpenSubtitles;

/// <summary>
/// Where downloaded subtitles are kept: app data's subtitles folder, as UTF-8 text.
/// </summary>
internal static class SubtitleFiles
{
    /// <summary>
    /// The name without any folder part, or the fallback when that leaves nothing.
    /// </summary>
    public static string Name(string? fileName, string fallback)
        => Path.GetFileName(fileName) is { Length: > 0 } name ? name : fallback;

    /// <summary>
    /// Decodes the response by its charset (UTF-8 when none is given), writes the text as UTF-8,
    /// replacing a file of the same name, and returns the path.
    /// </summary>
    public static async Task<string> SaveAsync(IApplicationStorage storage, HttpResponseMessage response, string fileName, CancellationToken cancellationToken)
    {
        response.EnsureSuccessStatusCode();
        string directory = Directory.CreateDirectory(Path.Combine(storage.AppDataDirectory, "subtitles")).FullName;
        string path = Path.Combine(directory, fileName);
        await File.WriteAllTextAsync(path, await response.Content.ReadAsStringAsync(cancellationToken), cancellationToken);
        return path;
    }
}
