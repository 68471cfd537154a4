// Runs the replacement for the marketplace HTTPS Function as a program:
//   dotnet run --project stubs/Jallenix.MarketplaceFunction -- --port 5303
// The app trusts its certificate when started with SSL_CERT_FILE set to the printed file.
using Jallenix.MarketplaceFunction;

var port = args.Length > 1 && args[0] == "--port" ? int.Parse(args[1]) : 5303;
var directory = Directory.CreateTempSubdirectory("jallenix-marketplace").FullName;
using var certificate = CatalogFunction.CreateCertificate();
var pemPath = Path.Combine(directory, "certificate.pem");
File.WriteAllText(pemPath, certificate.ExportCertificatePem());
await using (var function = await CatalogFunction.StartAsync(directory, certificate, port))
{
    Console.WriteLine($"Marketplace Function at {function.BaseUri}; certificate: SSL_CERT_FILE={pemPath}");
    await function.WaitForShutdownAsync();
}

Directory.Delete(directory, recursive: true);
