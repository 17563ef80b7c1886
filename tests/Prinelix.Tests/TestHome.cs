using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using Prinelix.Stubs;

namespace Prinelix.Tests;

static class TestHome
{
    /// <summary>Every per-user folder of the launcher goes under one temp folder for the run.</summary>
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "prinelix-tests-" + Guid.NewGuid().ToString("N")[..8]);
    /// <summary>The folder the stand-in download server serves.</summary>
    public static readonly string Served = Path.Combine(Root, "served");
    static DownloadServer? server;

    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(Served);
        // The folder must exist, or the launcher's per-user folder falls back to a relative path.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(Root, "home")).FullName);
        // Every Transport of the run goes to the stand-in on loopback, never to the fixed origins.
        server = new DownloadServer(Served);
        Environment.SetEnvironmentVariable("PRINELIX_ORIGIN", server.Origin);
    }

    /// <summary>A new empty folder for one test.</summary>
    public static string Folder(string name)
    {
        var path = Path.Combine(Root, name + "-" + Guid.NewGuid().ToString("N")[..6]);
        Directory.CreateDirectory(path);
        return path;
    }

    public static string Sha(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

    /// <summary>Empties the stand-in server's folder.</summary>
    public static void ClearServed()
    {
        Directory.Delete(Served, true);
        Directory.CreateDirectory(Served);
    }

    /// <summary>Puts a file on the stand-in server, at an origin-relative path.</summary>
    public static void Serve(string relative, byte[] bytes)
    {
        var path = Path.Combine(Served, relative.TrimStart('/'));
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, bytes);
    }

    public static void ServeJson(string relative, object value) => Serve(relative, JsonSerializer.SerializeToUtf8Bytes(value, Data.Json));

    /// <summary>Serves the files one by one under urlPrefix and as one zip at archiveUrl, and returns their package.</summary>
    public static Package ServePackage(Dictionary<string, byte[]> files, string urlPrefix, string archiveUrl, Dictionary<string, byte[]>? zipped = null)
    {
        using var memory = new MemoryStream();
        using (var zip = new ZipArchive(memory, ZipArchiveMode.Create, true))
            foreach (var (path, bytes) in zipped ?? files)
                using (var entry = zip.CreateEntry(path).Open()) entry.Write(bytes);
        var archive = memory.ToArray();
        Serve(archiveUrl, archive);
        foreach (var (path, bytes) in files) Serve(urlPrefix + path, bytes);
        return new Package(Sha(archive), files.Select(f => new FileEntry(f.Key, f.Value.Length, Sha(f.Value), urlPrefix + f.Key)).ToList(),
            new ArchiveEntry(archiveUrl, archive.Length, Sha(archive)));
    }
}

/// <summary>Keeps every report, in order, as the progress panel would receive them.</summary>
sealed class ProgressLog : IProgress<TransferProgress>
{
    public readonly List<TransferProgress> Reports = [];
    public void Report(TransferProgress value) { lock (Reports) Reports.Add(value); }
}
