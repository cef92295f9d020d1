/*
 * Runs an HttpListener on a free loopback port, and a background loop answers each request with
 * whatever the handler returns. Before answering, the loop adds the request to Requests. Tests
 * build it from a handler function or, through ForFiles, from a map of paths to bytes, then read
 * Requests afterwards to count calls or check headers and bodies.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace FennoLio.Tests;

/// <summary>
/// Serves what a job downloads over HTTP on 127.0.0.1 and records the requests it gets.
/// </summary>
public sealed class TestServer : IDisposable
{
    public sealed record Response(int Status, byte[] Body, string? ETag = null);

    /// <summary>
    /// Range holds the raw Range header, such as "bytes=0-99", or null when none was sent.
    /// </summary>
    public sealed record Request(string Method, string Path, string? Authorization, string Body, string? Range = null);

    private readonly HttpListener _listener = new();
    private readonly Func<Request, Response> _handler;

    public ConcurrentQueue<Request> Requests { get; } = new();

    public string BaseUrl { get; }

    public TestServer(Func<Request, Response> handler)
    {
        _handler = handler;
        // Port 0 asks the system for a free port; the probe is stopped so the listener can bind
        // that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        BaseUrl = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(BaseUrl);
        _listener.Start();
        // The loop runs on the thread pool and is not awaited.
        _ = Task.Run(LoopAsync);
    }

    /// <summary>Serves fixed files by path; anything else is a 404.</summary>
    public static TestServer ForFiles(IReadOnlyDictionary<string, byte[]> files) =>
        new(r => files.TryGetValue(r.Path, out var body) ? new Response(200, body) : new Response(404, Array.Empty<byte>()));

    public static Response Json(int status, string json) => new(status, Encoding.UTF8.GetBytes(json));

    private async Task LoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            // Closing the listener makes GetContextAsync throw, which ends the loop.
            try { ctx = await _listener.GetContextAsync(); }
            catch { return; }

            // The whole body is read, and the request is recorded, before the handler runs, so the
            // request is already in Requests by the time its response arrives.
            using var reader = new StreamReader(ctx.Request.InputStream);
            var request = new Request(ctx.Request.HttpMethod, ctx.Request.Url!.AbsolutePath,
                ctx.Request.Headers["Authorization"], await reader.ReadToEndAsync(), ctx.Request.Headers["Range"]);
            Requests.Enqueue(request);

            var response = _handler(request);
            ctx.Response.StatusCode = response.Status;
            if (response.ETag != null) ctx.Response.Headers["ETag"] = response.ETag;
            // The length is set before writing so the client knows where the body ends.
            ctx.Response.ContentLength64 = response.Body.Length;
            // A failed write is ignored so the loop keeps serving; requests are answered one at a
            // time.
            try { await ctx.Response.OutputStream.WriteAsync(response.Body); } catch { }
            ctx.Response.Close();
        }
    }

    /// <summary>
    /// Closing the listener ends LoopAsync and frees the port.
    /// </summary>
    public void Dispose() => _listener.Close();
}
