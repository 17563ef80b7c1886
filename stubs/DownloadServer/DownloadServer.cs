// Stand-in for the publisher's download server, which cannot be reached here. It serves one
// folder over HTTP on 127.0.0.1: a whole file, the tail of one for "Range: bytes=N-" (206 with
// Content-Range), and 404 for what is not there. A "<name>.json.sig" that has no file of its own
// is answered with the 64-byte ECDSA P-256 signature (IEEE P1363) of "<name>.json", made with the
// stand-in publisher's key under /launcher/ and the stand-in cache publisher's key under /cache/:
// the private halves, kept beside this file, of src/Assets/publisher.pem and cache-publisher.pem.
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace Prinelix.Stubs;

public sealed class DownloadServer : IDisposable
{
    static readonly ECDsa LauncherKey = Key("publisher-private.pem"), CacheKey = Key("cache-publisher-private.pem");
    readonly HttpListener listener = new();
    readonly string root;

    /// <summary>The address to give the launcher as PRINELIX_ORIGIN.</summary>
    public string Origin { get; }

    public DownloadServer(string root, int port = 0)
    {
        this.root = Path.GetFullPath(root);
        if (port == 0)
        {
            // A free loopback port, taken from the system.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        Origin = "http://127.0.0.1:" + port;
        listener.Prefixes.Add(Origin + "/");
        listener.Start();
        _ = Task.Run(Serve);
    }

    public static void Main(string[] args)
    {
        if (args.Length is < 1 or > 2)
        {
            Console.Error.WriteLine("usage: DownloadServer <folder> [port]");
            Environment.Exit(2);
        }
        using var server = new DownloadServer(args[0], args.Length > 1 ? int.Parse(args[1]) : 8090);
        Console.WriteLine("PRINELIX_ORIGIN=" + server.Origin);
        Thread.Sleep(Timeout.Infinite);
    }

    static ECDsa Key(string name)
    {
        using var stream = typeof(DownloadServer).Assembly.GetManifestResourceStream(name)!;
        var key = ECDsa.Create();
        key.ImportFromPem(new StreamReader(stream).ReadToEnd());
        return key;
    }

    async Task Serve()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); }
            catch (Exception) when (!listener.IsListening) { return; }
            try { Answer(context.Request, context.Response); }
            catch (Exception) { context.Response.StatusCode = 500; }
            finally { context.Response.Close(); }
        }
    }

    void Answer(HttpListenerRequest request, HttpListenerResponse response)
    {
        var relative = Uri.UnescapeDataString(request.Url!.AbsolutePath);
        var path = Path.GetFullPath(Path.Combine(root, relative.TrimStart('/')));
        byte[]? body = null;
        if (!path.StartsWith(root + Path.DirectorySeparatorChar)) { }
        else if (File.Exists(path)) body = File.ReadAllBytes(path);
        else if (relative.EndsWith(".json.sig") && File.Exists(path[..^4]))
        {
            var key = relative.StartsWith("/launcher/") ? LauncherKey : relative.StartsWith("/cache/") ? CacheKey : null;
            body = key?.SignData(File.ReadAllBytes(path[..^4]), HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }
        if (body is null)
        {
            response.StatusCode = 404;
            return;
        }
        var start = 0;
        if (request.Headers["Range"] is { } range && range.StartsWith("bytes=") && range.EndsWith('-') && int.TryParse(range[6..^1], out start))
        {
            if (start >= body.Length)
            {
                response.StatusCode = 416;
                return;
            }
            response.StatusCode = 206;
            response.AddHeader("Content-Range", $"bytes {start}-{body.Length - 1}/{body.Length}");
        }
        response.ContentLength64 = body.Length - start;
        response.OutputStream.Write(body, start, body.Length - start);
    }

    public void Dispose() => listener.Close();
}
