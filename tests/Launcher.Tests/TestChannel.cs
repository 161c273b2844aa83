/*
 * Test support: an update channel served over HTTP on 127.0.0.1 (the loopback host the Lab trust
 * policy allows) by System.Net.HttpListener. It serves manifest.json, manifest.json.sig and each
 * file at its Manifest path, and records the paths asked for.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Launcher.Tests;

internal sealed class TestChannel : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly ConcurrentDictionary<string, byte[]> _objects = new();

    public TestChannel()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        BaseUrl = $"http://127.0.0.1:{port}/channel/";
        _listener.Prefixes.Add(BaseUrl);
        _listener.Start();
        _ = ServeAsync();
    }

    public string BaseUrl { get; }

    /// <summary>Paths asked for, relative to the channel root.</summary>
    public ConcurrentQueue<string> Requests { get; } = new();

    public IEnumerable<string> ObjectRequests => Requests.Where(p => !p.StartsWith("manifest.json", StringComparison.Ordinal));

    public void Put(string path, string content) => _objects[path] = Encoding.UTF8.GetBytes(content);

    /// <summary>Serves a Manifest of the files, signed with the install's test key, and the files themselves.</summary>
    public void Publish(TestInstall signer, string clientVersion, (string Path, string Content)[] files)
    {
        var manifest = TestInstall.Manifest(clientVersion, files);
        _objects["manifest.json"] = manifest;
        Put("manifest.json.sig", signer.Sign(manifest));
        foreach (var (path, content) in files)
        {
            Put(path, content);
        }
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException)
            {
                return;
            }

            var path = Uri.UnescapeDataString(context.Request.Url!.AbsolutePath["/channel/".Length..]);
            Requests.Enqueue(path);
            if (_objects.TryGetValue(path, out var body))
            {
                context.Response.ContentLength64 = body.Length;
                await context.Response.OutputStream.WriteAsync(body);
            }
            else
            {
                context.Response.StatusCode = 404;
            }

            context.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}

/// <summary>Reports on the caller's thread, so a test can act at an exact point of the work.</summary>
internal sealed class InlineProgress<T>(Action<T> report) : IProgress<T>
{
    public void Report(T value) => report(value);
}
