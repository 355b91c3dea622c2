using System.Net;
using System.Net.Sockets;

namespace Selvedor.Tests;

/// <summary>A web server of the test's own on loopback; <see cref="Requests"/> keeps what it was asked.</summary>
public sealed class Loopback : IDisposable
{
    private readonly HttpListener _listener = new();

    public Loopback(Action<HttpListenerContext> answer)
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        _listener.Prefixes.Add(Url);
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                try
                {
                    var context = await _listener.GetContextAsync();
                    Requests.Add(context.Request);
                    answer(context);
                    // The callback only sets a status and writes the body; closing here sends the
                    // response.
                    context.Response.Close();
                }
                catch (Exception) when (!_listener.IsListening) { }
            }
        });
    }

    public string Url { get; }

    public List<HttpListenerRequest> Requests { get; } = new();

    public void Dispose() => _listener.Close();
}
