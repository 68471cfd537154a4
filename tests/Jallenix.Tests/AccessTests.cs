/*
 * Checks the alpha tester access service through a TestApp pointed at a registration endpoint.
 * With no email, the check asks for one. A registration server that refuses, and then an
 * unreachable one, both leave access ungranted.
 */
using System.Net;
using System.Net.Sockets;
using Jallenix.Access;
using Jallenix.AlphaRegistration;

namespace Jallenix.Tests;

public class AccessTests
{
    [Fact]
    public async Task WithoutAnEmailTheCheckAsksForOneAndNeverGrantsAccess()
    {
        // The port was free when picked and nothing listens on it, so the check cannot reach any
        // server.
        using var app = new TestApp(new Dictionary<string, string> { ["AlphaRegistration:EndpointUri"] = $"http://127.0.0.1:{FreePort()}/alpha/register" });

        var status = await app.Get<IAlphaTesterAccessService>().CheckAsync();

        Assert.Equal(AlphaTesterAccessState.NeedsEmail, status.State);
        Assert.False(status.IsAuthorized);
    }

    [Fact]
    public async Task TheRegistrationServiceRefusalIsShownAndAnUnreachableServiceLeavesAccessUnavailable()
    {
        using var registration = new AlphaRegistrationStandIn(FreePort());
        using var app = new TestApp(new Dictionary<string, string> { ["AlphaRegistration:EndpointUri"] = registration.EndpointUri.ToString() });
        var access = app.Get<IAlphaTesterAccessService>();

        // The email has spaces and capitals; the assertion below expects it trimmed and
        // lowercased.
        var refused = await access.CheckAsync(" Learner@Example.com ");
        // The server is stopped before the forced refresh, so the second check finds nothing
        // listening and cannot reuse the first answer.
        registration.Dispose();
        var unreachable = await access.CheckAsync(forceRefresh: true);

        Assert.Equal((AlphaTesterAccessState.SignupRequired, "learner@example.com"), (refused.State, refused.Email));
        Assert.Equal(AlphaTesterAccessState.Unavailable, unreachable.State);
        Assert.False(refused.IsAuthorized || unreachable.IsAuthorized);
    }

    private static int FreePort()
    {
        // Port 0 lets the system choose a free port, which the listener releases when it is
        // disposed.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }
}
