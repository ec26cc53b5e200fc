// The HTTP listener the stand-in servers (stubs/OpenAi, stubs/Tsa) share, compiled into each: it
// listens on 127.0.0.1 at the port asked for, or at a free one for 0, and hands each request to
// the stand-in's own answer on a pool thread until it is disposed.
using System.Net;
using System.Net.Sockets;

namespace StandIns;

/// <summary>A 127.0.0.1 listener that passes every request it takes to <c>answer</c>.</summary>
internal sealed class StandInListener : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly Action<HttpListenerContext> _answer;

    /// <param name="port">0 takes a free one.</param>
    /// <param name="answer">Writes the response to one request and closes it.</param>
    public StandInListener(int port, Action<HttpListenerContext> answer)
    {
        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        Port = port;
        _answer = answer;
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    /// <summary>The port listened on.</summary>
    public int Port { get; }

    public void Dispose() => _listener.Close();

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }   // closed
            _ = Task.Run(() => _answer(context));
        }
    }
}
