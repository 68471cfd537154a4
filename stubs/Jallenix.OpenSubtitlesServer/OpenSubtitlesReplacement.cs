// Replaces the OpenSubtitles REST API v1 (features, subtitles, download; Api-Key and User-Agent
// headers required) on 127.0.0.1, and serves the subtitle files as plain URLs. Its catalog is local:
// the films and shows below, and the .srt files in Catalog/ named {featureId}.{language}.srt. Search,
// language filter, download counts and download links are all worked out from them.
using System.Collections.Concurrent;
using System.Net;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Jallenix.OpenSubtitlesServer;

public sealed class OpenSubtitlesReplacement : IAsyncDisposable
{
    private sealed record Feature(long Id, string Type, string Title, int Year, long ShowId = 0, int Season = 0, int Episode = 0);

    private static readonly Feature[] Features =
    [
        new(1001, "Movie", "The Dog's Book", 2021),
        new(2001, "Tvshow", "River Town", 2022),
        new(2011, "Episode", "Friends", 2022, 2001, 1, 1),
        new(2012, "Episode", "Rain", 2022, 2001, 1, 2),
    ];

    private sealed record DownloadRequest(long file_id);

    private readonly WebApplication _app;
    private readonly string[] _files;
    private readonly ConcurrentDictionary<string, int> _downloads = new();

    private OpenSubtitlesReplacement(WebApplication app, string directory)
    {
        _app = app;
        // A file's id is its 1-based place in the ordinal name order.
        _files = Directory.GetFiles(directory, "*.srt").Select(path => Path.GetFileName(path)).Order(StringComparer.Ordinal).ToArray();
        var api = app.MapGroup("/api/v1").AddEndpointFilter(async (context, next) =>
            string.IsNullOrWhiteSpace(context.HttpContext.Request.Headers["Api-Key"]) || string.IsNullOrWhiteSpace(context.HttpContext.Request.Headers.UserAgent)
                ? Results.Json(new { message = "Api-Key and User-Agent headers are required" }, statusCode: 401)
                : await next(context));
        api.MapGet("/features", (string? query) => Results.Json(new
        {
            data = Features.Where(feature => feature.Type != "Episode" && feature.Title.Contains(query?.Trim() ?? "", StringComparison.OrdinalIgnoreCase))
                .Select(feature => new { attributes = Describe(feature) }).ToArray()
        }));
        api.MapGet("/subtitles", (long id, string? languages) => Results.Json(new
        {
            data = _files.Select((name, index) => (Name: name, FileId: index + 1, Parts: name.Split('.')))
                .Where(file => file.Parts[0] == $"{id}" && (languages ?? "").Split(',').Contains(file.Parts[1]))
                .Select(file => new { attributes = new { download_count = _downloads.GetValueOrDefault(file.Name), files = new[] { new { file_id = file.FileId } } } })
                .ToArray()
        }));
        api.MapPost("/download", (DownloadRequest body, HttpRequest request) =>
        {
            if (body.file_id < 1 || body.file_id > _files.Length) return Results.Json(new { message = "Invalid file_id" }, statusCode: 404);
            var name = _files[body.file_id - 1];
            _downloads.AddOrUpdate(name, 1, (_, value) => value + 1);
            return Results.Json(new { link = $"{request.Scheme}://{request.Host}/files/{name}", file_name = name });
        });
        app.MapGet("/files/{name}", (string name) => _files.Contains(name)
            ? Results.File(Path.Combine(directory, name), "application/x-subrip; charset=utf-8", name)
            : Results.NotFound());
    }

    /// <summary>The server's root, ending in '/'; subtitle files are under files/.</summary>
    public Uri BaseUri => new(_app.Urls.First() + "/");

    /// <summary>The API's base URL, what the OpenSubtitles BaseUrl setting takes.</summary>
    public Uri ApiBaseUrl => new(BaseUri, "api/v1/");

    /// <summary>
    /// Listens on 127.0.0.1 (port 0 takes a free port), serving the .srt files of catalogDirectory,
    /// by default the Catalog folder beside the program.
    /// </summary>
    public static async Task<OpenSubtitlesReplacement> StartAsync(int port = 0, string? catalogDirectory = null)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, port));
        var server = new OpenSubtitlesReplacement(builder.Build(), catalogDirectory ?? Path.Combine(AppContext.BaseDirectory, "Catalog"));
        await server._app.StartAsync();
        return server;
    }

    /// <summary>A feature's attributes; a show counts its episodes' files and lists them by season.</summary>
    private object Describe(Feature feature)
    {
        var episodes = Features.Where(episode => episode.ShowId == feature.Id).ToArray();
        var ids = episodes.Select(episode => $"{episode.Id}").Append($"{feature.Id}").ToHashSet();
        return new
        {
            feature_id = $"{feature.Id}", feature_type = feature.Type, title = feature.Title, year = $"{feature.Year}", img_url = (string?)null,
            subtitles_counts = _files.Select(name => name.Split('.')).Where(parts => ids.Contains(parts[0]))
                .GroupBy(parts => parts[1]).ToDictionary(group => group.Key, group => group.Count()),
            seasons = episodes.GroupBy(episode => episode.Season).Select(season => new
            {
                season_number = season.Key,
                episodes = season.Select(episode => new { episode_number = episode.Episode, title = episode.Title, feature_id = episode.Id }).ToArray()
            }).ToArray()
        };
    }

    public Task WaitForShutdownAsync() => _app.WaitForShutdownAsync();

    public ValueTask DisposeAsync() => _app.DisposeAsync();
}
