// Stand-in for the alpha registration service: a loopback HTTP endpoint that answers every
// registration request with a refusal ("signup-required"). It never grants access.
using System.Net;
using System.Text;

namespace Jallenix.AlphaRegistration;

public sealed class AlphaRegistrationStandIn : IDisposable
{
    private const string Refusal = """{"status":"signup-required","message":"The alpha registration stand-in refuses every request."}""";
    private readonly HttpListener _listener = new();

    /// <summary>
    /// Starts listening on localhost at the port; the endpoint is EndpointUri.
    /// </summary>
    public AlphaRegistrationStandIn(int port)
    {
        EndpointUri = new Uri($"http://localhost:{port}/alpha/register");
        _listener.Prefixes.Add($"http://localhost:{port}/");
        _listener.Start();
        _ = ServeAsync();
    }

    public Uri EndpointUri { get; }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception) when (!_listener.IsListening)
            {
                return;
            }

            var body = Encoding.UTF8.GetBytes(Refusal);
            context.Response.ContentType = "application/json";
            await context.Response.OutputStream.WriteAsync(body);
            context.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}
