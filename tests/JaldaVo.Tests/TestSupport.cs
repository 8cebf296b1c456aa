using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;

// The services keep their server addresses in statics that the tests point at their own servers.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JaldaVo.Tests;

/// <summary>An HTTP server on 127.0.0.1 serving fixed bodies by path and recording what was asked.</summary>
sealed class LocalServer : IDisposable
{
    private readonly HttpListener _listener = new();
    public ConcurrentDictionary<string, byte[]> Files { get; } = new();
    public ConcurrentQueue<Uri> Requests { get; } = new();
    public string Url { get; }

    public LocalServer()
    {
        // Binding port 0 lets the OS pick a free loopback port; the probe is stopped so
        // HttpListener can take it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Url = $"http://127.0.0.1:{port}/";
        // HttpListener prefixes must end with a slash.
        _listener.Prefixes.Add(Url);
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public void Add(string path, string body) => Files[path] = Encoding.UTF8.GetBytes(body);

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            // Once Dispose closes the listener, the pending GetContextAsync throws, which ends the
            // loop.
            try { ctx = await _listener.GetContextAsync(); } catch { return; }
            // Recorded before the lookup, so requests answered with 404 are listed too.
            Requests.Enqueue(ctx.Request.Url!);
            if (Files.TryGetValue(ctx.Request.Url!.AbsolutePath, out var body))
            {
                ctx.Response.ContentLength64 = body.Length;
                await ctx.Response.OutputStream.WriteAsync(body);
            }
            else ctx.Response.StatusCode = 404;
            ctx.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}

/// <summary>A folder the test lays out, deleted afterwards.</summary>
sealed class TempDir : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("jaldavo-").FullName;

    public string Write(string relative, string content)
    {
        string file = System.IO.Path.Combine(Path, relative);
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(file)!);
        File.WriteAllText(file, content);
        return file;
    }

    /// <summary>An executable shell script standing in for java: it writes the arguments it got to &lt;script&gt;.args.</summary>
    public string WriteJava(string relative, string more = "")
    {
        // Each argument goes on its own line, and the commands in more run after the arguments are
        // recorded.
        string file = Write(relative, "#!/bin/sh\nprintf '%s\\n' \"$@\" > \"$0.args\"\n" + more);
        // Without the execute bit the script could not be started in place of java.
        File.SetUnixFileMode(file, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return file;
    }

    public void Dispose() => Directory.Delete(Path, true);
}
