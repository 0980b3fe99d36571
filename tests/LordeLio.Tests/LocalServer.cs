/*
 * Serves canned HTTP replies on loopback. A background loop accepts requests one at a time, passes
 * each to the caller's function, and writes the returned status and body as UTF-8 JSON. Disposing
 * the server closes the listener, which ends the loop.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace LordeLio.Tests;

/// <summary>
/// An HTTP listener on a free loopback port; each request is answered by the given function.
/// </summary>
internal sealed class LocalServer : IDisposable
{
    private readonly HttpListener _listener = new();

    public LocalServer(Func<HttpListenerRequest, (int Status, string Body)> answer)
    {
        // Binding to port 0 makes the OS pick a free port; the probe is stopped again so the
        // HttpListener can take that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                // After Dispose closes the listener, the pending GetContextAsync throws, and
                // returning here ends the loop.
                try { context = await _listener.GetContextAsync(); }
                catch (Exception) { return; }
                var (status, body) = answer(context.Request);
                var data = Encoding.UTF8.GetBytes(body);
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json; charset=utf-8";
                context.Response.OutputStream.Write(data, 0, data.Length);
                context.Response.Close();
            }
        });
    }

    public int Port { get; }

    public string Url(string path) => $"http://127.0.0.1:{Port}/{path}";

    public void Dispose() => _listener.Close();
}
