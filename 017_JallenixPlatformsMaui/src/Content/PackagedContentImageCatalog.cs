/*
 * Resolves at most one image per stable key. A user-supplied file in the app data "images" folder
 * wins. Otherwise the image comes from packaged resources listed in ContentImages/index.txt,
 * copied out to an app data cache folder. Whole lookups run one at a time behind a semaphore. The
 * index is read lazily on the first non-empty request. Within a lookup, keys are resolved four at
 * a time, and each resolution records its packaged result or miss in a per-key cache.
 */
using System.Collections.Concurrent;
using Jallenix.Interface.Platform.Storage;
using Jallenix.Interface.Content;

using Jallenix.Models.Content;

namespace Jallenix.Platforms.Maui.Content;

public sealed class PackagedContentImageCatalog(IApplicationStorage storage) : IContentImageCatalog
{
    private const string UserImageDirectoryName = "images";
    private const string PackagedImageDirectoryName = "packaged-images";
    private const string PackagedResourceDirectoryName = "ContentImages";
    /// <summary>
    /// This gate ensures that _packagedFileNames is set before any FindImageAsync runs and that
    /// batches from separate calls never interleave. Lookups within one batch still run
    /// concurrently, which is why _packagedImages is a ConcurrentDictionary.
    /// </summary>
    private readonly SemaphoreSlim _lookupGate = new(1, 1);
    private readonly ConcurrentDictionary<string, CachedImage> _packagedImages = new(StringComparer.Ordinal);

    private HashSet<string>? _packagedFileNames;

    /// <summary>
    /// Array order is the search priority for both user and packaged images. For example, stem.webp
    /// is chosen over stem.png. Both jpg and jpeg map to image/jpeg.
    /// </summary>
    private static readonly ImageFormat[] Formats =
    [
        new("webp", "image/webp"),
        new("jpg", "image/jpeg"),
        new("jpeg", "image/jpeg"),
        new("png", "image/png")
    ];

    public Task<IReadOnlyDictionary<string, IReadOnlyList<ContentAssetReference>>> GetImagesAsync(
        IReadOnlyCollection<string> contentItemStableKeys,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(contentItemStableKeys);

        // Blank keys are dropped and duplicates removed ordinally, so ["a", " ", "a"] becomes
        // ["a"]. Without this, result.Add below would throw on a repeated key.
        var keys = contentItemStableKeys
            .Where(key => !string.IsNullOrWhiteSpace(key))
            .Distinct(StringComparer.Ordinal)
            .ToArray();

        // Task.Run moves the blocking File.Exists checks and file copies onto the thread pool.
        return Task.Run<IReadOnlyDictionary<string, IReadOnlyList<ContentAssetReference>>>(() => GetImagesCoreAsync(keys, cancellationToken), cancellationToken);
    }

    private async Task<IReadOnlyDictionary<string, IReadOnlyList<ContentAssetReference>>> GetImagesCoreAsync(string[] keys, CancellationToken ct)
    {
        await _lookupGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var result = new Dictionary<string, IReadOnlyList<ContentAssetReference>>(StringComparer.Ordinal);
            if (keys.Length == 0)
            {
                return result;
            }

            if (_packagedFileNames is null)
            {
                await using var index = await storage.OpenPackagedFileAsync(PackagedResourceDirectoryName + "/index.txt", ct).ConfigureAwait(false);
                using var reader = new StreamReader(index);
                var content = await reader.ReadToEndAsync(ct).ConfigureAwait(false);
                // Splitting on both CR and LF, then trimming and dropping blanks, accepts LF or
                // CRLF index files. Stray spaces and empty lines are ignored.
                _packagedFileNames = content
                    .Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .ToHashSet(StringComparer.Ordinal);
            }

            // At most four lookups run at once. Cancellation is checked between batches as well as
            // inside each lookup.
            foreach (var batch in keys.Chunk(4))
            {
                ct.ThrowIfCancellationRequested();
                var batchResults = await Task.WhenAll(batch.Select(async stableKey => (StableKey: stableKey, Reference: await FindImageAsync(stableKey, ct).ConfigureAwait(false))))
                    .ConfigureAwait(false);

                foreach (var item in batchResults)
                {
                    // Keys without an image are left out of the result rather than mapped to an
                    // empty list.
                    if (item.Reference is not null)
                    {
                        result.Add(item.StableKey, [item.Reference]);
                    }
                }
            }

            return result;
        }
        finally
        {
            _lookupGate.Release();
        }
    }

    internal static string GetFileStem(string stableKey)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(stableKey);

        // Trace for " Hello World! ": Trim gives "Hello World!", lowercasing gives "hello world!",
        // and mapping gives "hello_world_". The final Trim('_') then yields "hello_world".
        // Different keys such as "a-b" and "a b" share the stem "a_b".
        var normalized = new string(stableKey.Trim().ToLowerInvariant().Select(character => char.IsLetterOrDigit(character) ? character : '_').ToArray());
        return normalized.Trim('_');
    }

    private async Task<ContentAssetReference?> FindImageAsync(string stableKey, CancellationToken ct)
    {
        var fileStem = GetFileStem(stableKey);

        var userImageDirectory = Path.Combine(storage.AppDataDirectory, UserImageDirectoryName);
        // User images are checked on every call and never cached, so a newly added user file takes
        // effect immediately.
        foreach (var format in Formats)
        {
            var path = Path.Combine(userImageDirectory, $"{fileStem}.{format.Extension}");
            if (File.Exists(path))
            {
                return CreateReference(path, format.MimeType, "flashcardimage");
            }
        }

        // A cached miss is returned as null. A cached hit is reused only while its file still
        // exists; otherwise the packaged copy is extracted again.
        if (_packagedImages.TryGetValue(stableKey, out var cached)
            && (cached.Image is null || File.Exists(cached.Image.RelativePath)))
        {
            return cached.Image;
        }

        var packagedImageDirectory = Path.Combine(storage.AppDataDirectory, PackagedImageDirectoryName);

        foreach (var format in Formats)
        {
            var fileName = $"{fileStem}.{format.Extension}";
            // The null-forgiving operator relies on GetImagesCoreAsync loading the index before
            // any lookup. Formats absent from the index are never opened.
            if (!_packagedFileNames!.Contains(fileName))
            {
                continue;
            }

            var cachePath = Path.Combine(packagedImageDirectory, fileName);

            try
            {
                await using var packaged = await storage.OpenPackagedFileAsync($"{PackagedResourceDirectoryName}/{fileName}", ct).ConfigureAwait(false);
                Directory.CreateDirectory(packagedImageDirectory);

                // The per-call GUID keeps concurrent extractions from sharing a temp file. The
                // copy is then moved into place with overwrite, so cachePath never holds a
                // partially written image.
                var temporaryPath = $"{cachePath}.{Guid.NewGuid():N}.tmp";
                try
                {
                    await using (var file = File.Create(temporaryPath))
                    {
                        await packaged.CopyToAsync(file, ct).ConfigureAwait(false);
                    }

                    File.Move(temporaryPath, cachePath, overwrite: true);
                }
                finally
                {
                    // This removes the temp file if the copy or move threw; after a successful
                    // move it no longer exists.
                    if (File.Exists(temporaryPath))
                    {
                        File.Delete(temporaryPath);
                    }
                }

                var reference = CreateReference(cachePath, format.MimeType, GetPackagedRole(format));
                _packagedImages[stableKey] = new CachedImage(reference);
                return reference;
            }
            catch (FileNotFoundException)
            {
            }
            catch (DirectoryNotFoundException)
            {
            }
        }

        // A missing resource or directory moves on to the next format. When every format fails,
        // the miss is cached, so later calls return null without rereading packaged resources.
        _packagedImages[stableKey] = new CachedImage(null);
        return null;
    }

    /// <summary>
    /// Only packaged webp files get the "animation" role. User images always get "flashcardimage",
    /// whatever their format.
    /// </summary>
    private static string GetPackagedRole(ImageFormat format)
        => format.Extension == "webp" ? "animation" : "flashcardimage";

    private static ContentAssetReference CreateReference(string path, string mimeType, string roleCode)
        => new(path, mimeType, roleCode, 0);

    private sealed record ImageFormat(string Extension, string MimeType);

    /// <summary>
    /// Wrapping the nullable reference lets a cached miss be told apart from a key that was never
    /// looked up.
    /// </summary>
    private sealed record CachedImage(ContentAssetReference? Image);
}
