// Runs the alpha registration stand-in, which refuses every request, until the process ends.
using Jallenix.AlphaRegistration;

var port = args.Length > 1 && args[0] == "--port" ? int.Parse(args[1]) : 5301;
using var standIn = new AlphaRegistrationStandIn(port);
Console.WriteLine($"Alpha registration stand-in refusing every request at {standIn.EndpointUri}");
await Task.Delay(Timeout.Infinite);
