// The host's part: builds the app with the device stand-in in the phone's place, asks the alpha
// access check with the e-mail given, and goes no further unless access is granted.
using Jallenix.Access;
using Jallenix.App;
using Jallenix.DeviceStandIn;
using Microsoft.Extensions.DependencyInjection;

var builder = MauiProgram.CreateBuilder();
builder.Services.AddDeviceStandIn(Directory.CreateTempSubdirectory("jallenix-example-").FullName);
var app = builder.Build();

var status = await app.Services.GetRequiredService<IAlphaTesterAccessService>().CheckAsync(args.FirstOrDefault());
Console.WriteLine($"{status.State}: {status.Message}");
return status.IsAuthorized ? 0 : 1;
