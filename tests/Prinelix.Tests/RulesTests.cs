/*
 * Tests the launcher's checks on values taken from manifests: relative paths, package and
 * resource-feed contents, the tunnel release's signature and fields, the update swap that puts the
 * old file back, and the version comparison. Each test passes a good value first, then bad ones
 * that must each throw, so a loosened rule shows up as a missing exception.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Xunit;

namespace Prinelix.Tests;

public class RulesTests
{
    /// <summary>
    /// A 64-character hash accepted wherever a well-formed SHA-256 is needed.
    /// </summary>
    static readonly string Hash = new('e', 64);

    [Fact]
    public void WithinRefusesPathsThatLeaveTheRoot()
    {
        var root = TestHome.Folder("within");
        // Within joins a forward-slash path onto root. The list shows what it refuses: empty,
        // rooted, backslashes, a drive prefix, .. and . steps, doubled slashes, a trailing dot or
        // space, and Windows device names such as NUL and com1.
        Assert.Equal(Path.Combine(root, "models", "gta3.img"), Data.Within(root, "models/gta3.img"));
        foreach (var bad in new[] { "", "/etc/passwd", @"models\gta3.img", "C:x", "../x", "a/./b", "a//b", "dir./x", "x ", "NUL.txt", "com1" })
            Assert.Throws<InvalidDataException>(() => Data.Within(root, bad));
    }

    [Fact]
    public void PackageValidationRefusesDuplicatesBadHashesAndIncompleteClients()
    {
        // Of puts the files into a Package whose content id and archive are valid, so only the
        // file list decides the outcome.
        static Package Of(params FileEntry[] files) => new(Hash, [.. files], new ArchiveEntry("/a.zip", 1, Hash));
        Data.Validate(Of(new FileEntry("a.txt", 1, Hash, "/a")));
        // Paths that differ only in case count as duplicates. A hash such as xyz is refused, and
        // so is an empty file list.
        Assert.Throws<InvalidDataException>(() => Data.Validate(Of(new FileEntry("a.txt", 1, Hash, "/a"), new FileEntry("A.TXT", 1, Hash, "/b"))));
        Assert.Throws<InvalidDataException>(() => Data.Validate(Of(new FileEntry("a.txt", 1, "xyz", "/a"))));
        Assert.Throws<InvalidDataException>(() => Data.Validate(Of()));

        // Leaving out the first required client file puts its name, Multi Theft Auto.exe, in the
        // error message.
        var client = Of([.. Data.RequiredClientFiles.Skip(1).Select(f => new FileEntry(f, 1, Hash, "/f"))]);
        var error = Assert.Throws<InvalidDataException>(() => Data.ValidateClient(client));
        Assert.Equal("Неполный пакет MTA: Multi Theft Auto.exe", error.Message);
    }

    /// <summary>
    /// Makes a one-file feed whose baseline defaults to resources-base-&lt;hash&gt;.json.
    /// </summary>
    static ResourceFeed Feed(string path, string url, long size = 1, string? baseline = null) =>
        new(Hash, "", baseline ?? "resources-base-" + Hash + ".json", [new FileEntry(path, size, Hash, url)]);

    [Fact]
    public void ResourceFeedValidation()
    {
        // A file's URL must be /cache/files/ plus its path with spaces escaped. The test refuses
        // another name, a .git folder, a top-level file and a baseline named otherwise.
        ResourceCache.Validate(Feed("my res/a b.lua", "/cache/files/my%20res/a%20b.lua"));
        Assert.Throws<InvalidDataException>(() => ResourceCache.Validate(Feed("res/a.lua", "/cache/files/res/b.lua")));
        Assert.Throws<InvalidDataException>(() => ResourceCache.Validate(Feed("res/.git/a", "/cache/files/res/.git/a")));
        Assert.Throws<InvalidDataException>(() => ResourceCache.Validate(Feed("a.lua", "/cache/files/a.lua")));
        Assert.Throws<InvalidDataException>(() => ResourceCache.Validate(Feed("res/a.lua", "/cache/files/res/a.lua", baseline: "base.json")));

        var picture = "auction/assets/lot_images/vehicle_1.jpg";
        var url = "/cache/auction/" + Hash + ".jpg";
        // In an auction feed, a lot_images picture served from /cache/auction/ passes. Another
        // folder, a /cache/files/ URL, and the sizes 0 and 10485761 are refused.
        ResourceCache.Validate(Feed(picture, url), auction: true);
        Assert.Throws<InvalidDataException>(() => ResourceCache.Validate(Feed("auction/assets/other.jpg", url), auction: true));
        Assert.Throws<InvalidDataException>(() => ResourceCache.Validate(Feed(picture, "/cache/files/" + picture), auction: true));
        Assert.Throws<InvalidDataException>(() => ResourceCache.Validate(Feed(picture, url, size: 0), auction: true));
        Assert.Throws<InvalidDataException>(() => ResourceCache.Validate(Feed(picture, url, size: 10485761), auction: true));
    }

    [Fact]
    public void TunnelReleaseIsValidatedAndAuthenticated()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        bool Verify(byte[] bytes, byte[] signature) => key.VerifyData(bytes, signature, HashAlgorithmName.SHA256);
        var release = new LauncherUpdate("2.0.0", ExternalTunnel.DownloadUrl, 10, Hash);
        var manifest = JsonSerializer.SerializeToUtf8Bytes(release, Data.Json);
        var signature = key.SignData(manifest, HashAlgorithmName.SHA256);

        // Authenticate returns the release when Verify accepts it. A 65-byte signature is refused
        // even by a verifier that accepts everything, and one flipped bit fails Verify.
        Assert.Equal(release, ExternalTunnel.Authenticate(new(manifest, signature), Verify));
        Assert.Throws<InvalidDataException>(() => ExternalTunnel.Authenticate(new(manifest, [.. signature, 0]), (_, _) => true));
        signature[0] ^= 1;
        Assert.Throws<InvalidDataException>(() => ExternalTunnel.Authenticate(new(manifest, signature), Verify));
        // Validate also refuses a two-part version and any URL other than the tunnel's own
        // DownloadUrl.
        Assert.Throws<InvalidDataException>(() => ExternalTunnel.Validate(release with { Version = "2.0" }));
        Assert.Throws<InvalidDataException>(() => ExternalTunnel.Validate(release with { Url = "/launcher/other.exe" }));
    }

    [Fact]
    public async Task TransactionalReplacePutsOldFileBackWhenHealthCheckFails()
    {
        var folder = TestHome.Folder("swap");
        var source = Path.Combine(folder, "new.exe");
        var target = Path.Combine(folder, "PRINELIX-Launcher.exe");
        File.WriteAllText(source, "new");
        File.WriteAllText(target, "old");

        // When the health check throws, the old file goes back in place and the new one is kept
        // aside under a name containing .failed-. With a check that passes, the new content stays.
        await Assert.ThrowsAsync<IOException>(() => Updater.TransactionalReplace(source, target, () => throw new IOException("no health")));

        Assert.Equal("old", File.ReadAllText(target));
        Assert.Equal("new", File.ReadAllText(Assert.Single(Directory.GetFiles(folder, "*.failed-*"))));
        await Updater.TransactionalReplace(source, target, () => Task.CompletedTask);
        Assert.Equal("new", File.ReadAllText(target));
    }

    [Fact]
    public void IsNewerTakesOnlyHigherThreePartVersions()
    {
        Assert.True(Updater.IsNewer("1.0.1"));
        Assert.False(Updater.IsNewer("1.0.0"));
        Assert.False(Updater.IsNewer("2.0.0.0"));
        Assert.False(Updater.IsNewer("v2.0.0"));
    }
}
