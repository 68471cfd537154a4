// Replaces the marketplace HTTPS Function: serves the catalog manifest and the catalog snapshots it
// publishes from its own quest list, over HTTPS on 127.0.0.1 with a certificate made for the run.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Jallenix.MarketplaceFunction;

public sealed class CatalogFunction : IAsyncDisposable
{
    private readonly WebApplication _app;
    private readonly string _directory;
    private object? _manifest;
    private long _revision;

    private CatalogFunction(WebApplication app, string directory)
    {
        _app = app;
        _directory = directory;
        app.MapGet("/catalog/manifest", () => Results.Json(_manifest));
        // Blobs are the snapshot files in the directory, looked up by file name only.
        app.MapGet("/catalog/snapshots/{name}", (string name) =>
            name == Path.GetFileName(name) && File.Exists(Path.Combine(_directory, name))
                ? Results.File(Path.Combine(_directory, name), "application/octet-stream")
                : Results.NotFound());
    }

    /// <summary>The quests that the next Publish puts in the catalog.</summary>
    public List<CatalogEntry> Quests { get; } = [.. CatalogSnapshot.DefaultQuests];

    /// <summary>The file the manifest points at.</summary>
    public string SnapshotPath { get; private set; } = "";

    /// <summary>The Function's base URI, ending in '/'.</summary>
    public Uri BaseUri => new(_app.Urls.First() + "/");

    /// <summary>
    /// Publishes revision 1 into directory and listens on 127.0.0.1; port 0 takes a free port.
    /// </summary>
    public static async Task<CatalogFunction> StartAsync(string directory, X509Certificate2 certificate, int port = 0)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, port, listen => listen.UseHttps(certificate)));
        var function = new CatalogFunction(builder.Build(), Directory.CreateDirectory(directory).FullName);
        function.Publish();
        await function._app.StartAsync();
        return function;
    }

    /// <summary>Writes a snapshot of Quests as the next revision and points the manifest at it.</summary>
    public void Publish()
    {
        var revision = _revision + 1;
        var name = $"catalog-r{revision}.db";
        var path = Path.Combine(_directory, name);
        CatalogSnapshot.Write(path, Quests, revision);
        var bytes = File.ReadAllBytes(path);
        (_revision, SnapshotPath) = (revision, path);
        _manifest = new
        {
            schemaVersion = CatalogSnapshot.SchemaVersion, revision, publishedUtc = DateTimeOffset.UtcNow,
            snapshotBlobName = name, sha256 = Convert.ToHexStringLower(SHA256.HashData(bytes)), sizeBytes = bytes.LongLength,
        };
    }

    /// <summary>A self-signed server certificate for localhost and 127.0.0.1, valid for a day.</summary>
    public static X509Certificate2 CreateCertificate()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName("localhost");
        names.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(names.Build());
        using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddDays(1));
        // Loaded again from PFX so that TLS can use the key on every platform.
        return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null);
    }

    /// <summary>Completes when the program is asked to stop (Ctrl+C or SIGTERM).</summary>
    public Task WaitForShutdownAsync() => _app.WaitForShutdownAsync();

    public ValueTask DisposeAsync() => _app.DisposeAsync();
}
