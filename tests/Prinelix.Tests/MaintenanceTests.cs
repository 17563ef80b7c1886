/*
 * Tests ProductionMaintenance.RunAt, which swaps cached release manifests for bundled signed ones
 * and removes one diagnostics file, and MtaUpdateCache.Clean, which empties MTA's update folders.
 * Releases are signed with a key created when the class loads, and Verify is the check handed to
 * RunAt, so only manifests signed with that key pass it. The Clean tests share the layout built by
 * VersionRoot. They differ in whether the game is reported running and whether a symbolic link is
 * present.
 */
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace Prinelix.Tests;

public class MaintenanceTests
{
    /// <summary>
    /// SignData without a format gives the IEEE P1363 form in .NET, and VerifyData defaults to the
    /// same form.
    /// </summary>
    static readonly ECDsa Key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    static bool Verify(byte[] bytes, byte[] signature) => Key.VerifyData(bytes, signature, HashAlgorithmName.SHA256);

    static ProductionMaintenance.SignedRelease Release(string version, string url, string? notes)
    {
        // The JSON is written by hand so the notes field can be left out entirely. The noted and
        // clean manifests of a pair then differ only in that field.
        var manifest = Encoding.UTF8.GetBytes($"{{\"version\":\"{version}\",\"url\":\"{url}\",\"size\":10,\"sha256\":\"{new string('d', 64)}\"" +
            (notes is null ? "" : $",\"notes\":\"{notes}\"") + "}");
        return new(manifest, Key.SignData(manifest, HashAlgorithmName.SHA256));
    }

    static void Write(string root, string relative, ProductionMaintenance.SignedRelease release)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(root, relative))!);
        File.WriteAllBytes(Path.Combine(root, relative), release.Manifest);
        File.WriteAllBytes(Path.Combine(root, relative + ".sig"), release.Signature);
    }

    [Fact]
    public void RunAtReplacesNotedReleasesWithBundledCopiesAndRemovesOldDiagnostics()
    {
        var launcher = TestHome.Folder("launcher");
        var tunnel = TestHome.Folder("tunnel");
        // Each noted release has a clean twin with the same version and url but no notes. The
        // folders hold the noted ones before RunAt runs.
        var noted = Release("2.0.0", "/launcher/PRINELIX-Launcher.exe", "Что нового");
        var clean = Release("2.0.0", "/launcher/PRINELIX-Launcher.exe", null);
        var tunnelNoted = Release("2.0.0", "/launcher/PRINELIX-Tunnel.exe", "Что нового");
        var tunnelClean = Release("2.0.0", "/launcher/PRINELIX-Tunnel.exe", null);
        Write(launcher, "metadata/update.json", noted);
        Directory.CreateDirectory(Path.Combine(launcher, "updates"));
        File.WriteAllBytes(Path.Combine(launcher, "updates", "pending.json"), noted.Manifest);
        Write(tunnel, "download-metadata/external-tunnel.json", tunnelNoted);
        // installed.json keeps the manifest and its signature together as a TunnelInstallation
        // receipt.
        Data.Save(Path.Combine(tunnel, "installed.json"), new TunnelInstallation(tunnelNoted.Manifest, tunnelNoted.Signature));
        Directory.CreateDirectory(Path.Combine(launcher, "diagnostics"));
        // Of these two diagnostics files, RunAt is expected to delete startup-probe.json and keep
        // tunnel-transport.json.
        File.WriteAllText(Path.Combine(launcher, "diagnostics", "startup-probe.json"), "{\"revision\":\"startup-presence-1\",\"mode\":\"normal\"}");
        File.WriteAllText(Path.Combine(launcher, "diagnostics", "tunnel-transport.json"), "{\"protocol\":\"trojan\"}");

        // The clean releases are the bundled copies. Afterwards the launcher metadata,
        // pending.json, the tunnel metadata and the receipt all hold the clean bytes, and so do
        // the stored signatures.
        ProductionMaintenance.RunAt(launcher, tunnel, [clean, tunnelClean], Verify);

        Assert.Equal(clean.Manifest, File.ReadAllBytes(Path.Combine(launcher, "metadata", "update.json")));
        Assert.Equal(clean.Signature, File.ReadAllBytes(Path.Combine(launcher, "metadata", "update.json.sig")));
        Assert.Equal(clean.Manifest, File.ReadAllBytes(Path.Combine(launcher, "updates", "pending.json")));
        Assert.Equal(tunnelClean.Manifest, File.ReadAllBytes(Path.Combine(tunnel, "download-metadata", "external-tunnel.json")));
        var receipt = Data.Read<TunnelInstallation>(Path.Combine(tunnel, "installed.json"));
        Assert.Equal(tunnelClean.Manifest, receipt.Manifest);
        Assert.Equal(tunnelClean.Signature, receipt.Signature);
        Assert.False(File.Exists(Path.Combine(launcher, "diagnostics", "startup-probe.json")));
        Assert.True(File.Exists(Path.Combine(launcher, "diagnostics", "tunnel-transport.json")));
    }

    [Fact]
    public void RunAtLeavesCachedCopyOfAnotherReleaseAlone()
    {
        var launcher = TestHome.Folder("launcher");
        // A cached manifest for 3.0.0 does not match the bundled 2.0.0 release, so RunAt leaves it
        // byte for byte as it was.
        var other = Release("3.0.0", "/launcher/PRINELIX-Launcher.exe", "Что нового");
        Write(launcher, "metadata/update.json", other);

        ProductionMaintenance.RunAt(launcher, TestHome.Folder("tunnel"), [Release("2.0.0", "/launcher/PRINELIX-Launcher.exe", null)], Verify);

        Assert.Equal(other.Manifest, File.ReadAllBytes(Path.Combine(launcher, "metadata", "update.json")));
    }

    static string VersionRoot(out string kept)
    {
        var root = TestHome.Folder("mta-1.6");
        // Three update files, one of them nested in upcache/a, plus config/keep.xml. kept returns
        // the path that must survive.
        foreach (var file in new[] { "upcache/a/one.tmp", "upcache/two.tmp", "temp/three.tmp", "config/keep.xml" })
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(root, file))!);
            File.WriteAllText(Path.Combine(root, file), "x");
        }
        kept = Path.Combine(root, "config", "keep.xml");
        return root;
    }

    [Fact]
    public void CleanRemovesUpdateFilesAndEmptiedFoldersOnly()
    {
        var root = VersionRoot(out var kept);

        // The delegate tells Clean whether the game is running. With false, the 3 files are
        // removed, then the emptied upcache/a folder, while upcache itself stays.
        var result = MtaUpdateCache.Clean(root, () => false);

        Assert.Equal(new UpdateCacheCleanup(false, 3, 0, 0, false), result);
        // Detail gives the count in Russian: MTA auto-updates cleared, files removed: 3.
        Assert.Equal("Автообновления MTA очищены. Удалено файлов: 3.", result.Detail);
        Assert.False(Directory.Exists(Path.Combine(root, "upcache", "a")));
        Assert.Empty(Directory.EnumerateFileSystemEntries(Path.Combine(root, "upcache")));
        Assert.True(File.Exists(kept));
    }

    [Fact]
    public void CleanTouchesNothingWhileGameRuns()
    {
        var root = VersionRoot(out _);

        // With the game reported running, Clean touches nothing, and its Detail says the cleanup
        // waits until the game is closed.
        var result = MtaUpdateCache.Clean(root, () => true);

        Assert.True(result.DeferredForRunningGame);
        Assert.Equal("Очистка автообновлений MTA отложена до закрытия игры.", result.Detail);
        Assert.True(File.Exists(Path.Combine(root, "upcache", "a", "one.tmp")));
    }

    [Fact]
    public void CleanSkipsAndCountsLinks()
    {
        var root = VersionRoot(out var kept);
        // A symbolic link in temp points at the kept file. Clean counts it as one skipped link and
        // leaves both the link and its target, and Detail says some files are not available yet.
        File.CreateSymbolicLink(Path.Combine(root, "temp", "link.tmp"), kept);

        var result = MtaUpdateCache.Clean(root, () => false);

        Assert.Equal(1, result.SkippedLinks);
        Assert.Equal("Автообновления MTA: удалено файлов 3, часть файлов пока недоступна.", result.Detail);
        Assert.True(File.Exists(kept));
        Assert.True(File.Exists(Path.Combine(root, "temp", "link.tmp")));
    }
}
