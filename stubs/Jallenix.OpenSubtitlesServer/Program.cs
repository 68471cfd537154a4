// Runs the OpenSubtitles replacement as a program; point the OpenSubtitles base URL setting at the
// printed address (any API key will do):
//   dotnet run --project stubs/Jallenix.OpenSubtitlesServer -- --port 5302
using Jallenix.OpenSubtitlesServer;

var port = args.Length > 1 && args[0] == "--port" ? int.Parse(args[1]) : 5302;
await using var server = await OpenSubtitlesReplacement.StartAsync(port);
Console.WriteLine($"OpenSubtitles replacement at {server.ApiBaseUrl}; subtitle files at {server.BaseUri}files/");
await server.WaitForShutdownAsync();
