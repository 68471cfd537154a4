// The host's part: builds the app with the device stand-in in the phone's place, asks the alpha
// access check with the e-mail given, and goes no further unless access is granted.
using Jallenix.Access;
using Jallenix.App;
using Jallenix.DeviceStandIn;
using Jallenix.ViewModels.Home;
using Microsoft.Extensions.DependencyInjection;

var builder = MauiProgram.CreateBuilder();
builder.Services.AddDeviceStandIn(Directory.CreateTempSubdirectory("jallenix-example-").FullName);
var app = builder.Build();

var status = await app.Services.GetRequiredService<IAlphaTesterAccessService>().CheckAsync(args.FirstOrDefault());
Console.WriteLine($"{status.State}: {status.Message}");
if (!status.IsAuthorized)
{
    return 1;
}

var home = app.Services.GetRequiredService<HomeViewModel>();
await home.RefreshAsync();
Console.WriteLine(home.IsLearningAvailable ? "Learning is available." : "Choose a quest to start learning.");
return 0;
