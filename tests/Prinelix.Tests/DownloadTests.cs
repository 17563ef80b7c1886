/*
 * Runs the launcher's download jobs end to end against the HTTP server at PRINELIX_ORIGIN. The
 * jobs cover installing and repairing the game from a signed manifest, installing a stamped MTA
 * client, filling the resource cache and auction pictures, preparing a launcher update, installing
 * the tunnel, reading news, falling back to a cached manifest and resuming a partial download.
 * Each test publishes what it needs through TestHome.Serve, ServeJson and ServePackage, then reads
 * it back through a Transport or a ResourceCache transport. The server signs each .json on
 * request, so the manifests meet the same signature check as in the launcher.
 */
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace Prinelix.Tests;

/// <summary>
/// The jobs that download, each through a Transport as the launcher makes it, against the stand-in
/// server (PRINELIX_ORIGIN). The tests of this class share the server and run one after another.
/// </summary>
public class DownloadTests
{
    static readonly CancellationToken None = CancellationToken.None;
    /// <summary>
    /// Read once from the folder the tests run from, and served as release bytes by the update and
    /// tunnel tests.
    /// </summary>
    static readonly byte[] TunnelFile = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "PRINELIX-Tunnel.dll"));

    /// <summary>
    /// xUnit makes a new instance for every test, so ClearServed runs before each one.
    /// </summary>
    public DownloadTests() => TestHome.ClearServed();

    /// <summary>
    /// Makes one entry per file that Engine.Required lists, with contents that differ file by file.
    /// gta_sa.exe alone starts with MZ, the first two bytes of a Windows executable.
    /// </summary>
    static Dictionary<string, byte[]> GameFiles() =>
        Engine.Required.ToDictionary(f => f, f => Encoding.ASCII.GetBytes((f == "gta_sa.exe" ? "MZ" : "") + "content of " + f));

    static Package ServeGame(Dictionary<string, byte[]>? zipped = null)
    {
        // The files go under /launcher/game/ and into /launcher/game.zip. When zipped is given,
        // the archive carries bytes other than those the manifest lists, as the first test needs.
        // The returned Package becomes game.json.
        var package = TestHome.ServePackage(GameFiles(), "/launcher/game/", "/launcher/game.zip", zipped);
        TestHome.ServeJson("/launcher/game.json", package);
        return package;
    }

    [Fact]
    public async Task InstallGameFromSignedManifest()
    {
        ServeGame();
        using var transport = new Transport();
        var destination = Path.Combine(TestHome.Folder("game"), "PRINELIX GTA San Andreas");
        // Signed fetches game.json together with its .sig and returns the Package. An empty
        // BasicCheck result means the installed folder passes.
        await new Engine(transport).InstallGame(destination, await transport.Signed<Package>("game.json", None), new ProgressLog(), None);
        Assert.Empty(Engine.BasicCheck(destination));

        var zipped = GameFiles();
        // Only the archive's handling.cfg differs from the manifest (CFG in capitals). InstallGame
        // must throw InvalidDataException and leave no destination folder behind.
        zipped["data/handling.cfg"] = Encoding.ASCII.GetBytes("content of data/handling.CFG");
        ServeGame(zipped);
        var other = Path.Combine(TestHome.Folder("game"), "PRINELIX GTA San Andreas");
        var package = await transport.Signed<Package>("game.json", None);
        await Assert.ThrowsAsync<InvalidDataException>(() => new Engine(transport).InstallGame(other, package, new ProgressLog(), None));
        Assert.False(Directory.Exists(other));
    }

    [Fact]
    public async Task CheckFindsChangedFileAndRepairRestoresIt()
    {
        ServeGame();
        var root = TestHome.Folder("repair");
        // Lays out the game by hand, then spoils handling.cfg so that Check has exactly one file
        // to report.
        foreach (var (path, bytes) in GameFiles())
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(root, path))!);
            File.WriteAllBytes(Path.Combine(root, path), bytes);
        }
        File.WriteAllText(Path.Combine(root, "data", "handling.cfg"), "modded");
        using var transport = new Transport();
        var package = await transport.Signed<Package>("game.json", None);

        Assert.Equal("data/handling.cfg", Assert.Single(await Engine.Check(root, package, new ProgressLog(), None)).Path);
        var result = await new Engine(transport).RepairGame(root, package, new ProgressLog(), None);

        // RepairGame's Russian result starts with the count of restored files, one here. The
        // spoiled copy is kept under .prinelix-backups, and a second Check finds nothing.
        Assert.StartsWith("Восстановлено файлов: 1.", result);
        Assert.Equal(GameFiles()["data/handling.cfg"], File.ReadAllBytes(Path.Combine(root, "data", "handling.cfg")));
        var backup = Directory.GetFiles(Path.Combine(root, ".prinelix-backups"), "handling.cfg", SearchOption.AllDirectories);
        Assert.Equal("modded", File.ReadAllText(Assert.Single(backup)));
        Assert.Empty(await Engine.Check(root, package, new ProgressLog(), None));
    }

    [Fact]
    public async Task EnsureClientInstallsStampedClientWithImportedSettings()
    {
        // Every required client file gets its own bytes. settings is an older MTA folder whose
        // nick is Old, and that value must reach the new client.
        var files = Data.RequiredClientFiles.ToDictionary(f => f, f => Encoding.UTF8.GetBytes("client " + f));
        TestHome.ServeJson("/launcher/mta-24149.json", TestHome.ServePackage(files, "/launcher/mta/", "/launcher/mta-24149.zip"));
        var settings = TestHome.Folder("old-mta");
        Directory.CreateDirectory(Path.Combine(settings, "MTA", "config"));
        File.WriteAllText(Path.Combine(settings, "MTA", "config", "coreconfig.xml"), "<mainconfig><settings><nick>Old</nick></settings></mainconfig>");
        var root = TestHome.Folder("clients");
        using var transport = new Transport();
        var package = await transport.Signed<Package>("mta-24149.json", None);

        var client = await new Engine(transport).EnsureClient(root, "24149", package, new ProgressLog(), None,
            ClientConfiguration.SourceForBuild(root, "24149", settings));

        Assert.All(Data.RequiredClientFiles, f => Assert.Equal(files[f], File.ReadAllBytes(Path.Combine(client, f))));
        Assert.Equal("24149", RegistrySetup.ReadClientBuild(client));
        Assert.Equal("Old", GameSettings.Read(client)["nick"]);
        // A second call for the same build returns the same path without any progress report whose
        // title starts with Скачиваем, the word for downloading.
        var again = new ProgressLog();
        Assert.Equal(client, await new Engine(transport).EnsureClient(root, "24149", package, again, None, settings));
        Assert.DoesNotContain(again.Reports, r => r.Title.StartsWith("Скачиваем"));
    }

    static byte[] ServeAuction(params int[] lots)
    {
        // The picture is published under its SHA-256 name, and the auction feed lists it once for
        // each lot number under lot_images.
        var picture = Encoding.ASCII.GetBytes("jpeg " + string.Join(",", lots));
        var sha = TestHome.Sha(picture);
        TestHome.Serve($"/cache/auction/{sha}.jpg", picture);
        TestHome.ServeJson("/cache/auction.json", new ResourceFeed(new string('a', 64), "2026-12-01", "",
            lots.Select(l => new FileEntry($"auction/assets/lot_images/vehicle_{l}.jpg", picture.Length, sha, $"/cache/auction/{sha}.jpg")).ToList()));
        return picture;
    }

    [Fact]
    public async Task EnsureCacheByArchiveThenByFileAndFetchAuctionPictures()
    {
        // Repeated text compresses, so the baseline archive is smaller than the files it carries.
        var files = Enumerable.Range(1, 5).ToDictionary(i => $"res{i}/script.lua", i => Encoding.UTF8.GetBytes(string.Concat(Enumerable.Repeat($"print({i})\n", 400))));
        // The baseline archive is named after content id b…b and is published both as its own
        // manifest and as the baseline that resources.json names.
        var id = new string('b', 64);
        var baseline = TestHome.ServePackage(files, "/cache/files/", $"/cache/archives/resources-{id}.zip") with { ContentId = id };
        TestHome.ServeJson($"/cache/resources-base-{id}.json", baseline);
        TestHome.ServeJson("/cache/resources.json", new ResourceFeed(id, "2026-12-01", $"resources-base-{id}.json", baseline.Files));
        // A client that does not share its cache keeps it in its own folder (the shared one is in the registry).
        var client = Path.Combine(TestHome.Folder("cache"), "MTA-23324");
        Directory.CreateDirectory(Path.Combine(client, "MTA", "config"));
        File.WriteAllText(Path.Combine(client, "MTA", "config", "coreconfig.xml"), "<mainconfig><settings><share_file_cache>0</share_file_cache></settings></mainconfig>");
        // share_file_cache set to 0 makes Resolve choose mods/deathmatch inside this client, with
        // false as the CacheLocation's second value.
        var location = ResourceCache.Resolve(client, TestHome.Folder("clients"));
        Assert.Equal(new CacheLocation(Path.Combine(client, "mods", "deathmatch"), false), location);
        using var transport = ResourceCache.CreateTransport();
        var cache = new ResourceCache(transport);

        // The first Ensure gives (5, 0, true). Once res2/script.lua is deleted, the next gives (5,
        // 1, false), which the test name reads as a pass by archive and then one by single file.
        Assert.Equal(new CacheResult(5, 0, true), await cache.Ensure(location, new ProgressLog(), None));
        File.Delete(Path.Combine(location.Resources, "res2", "script.lua"));
        Assert.Equal(new CacheResult(5, 1, false), await cache.Ensure(location, new ProgressLog(), None));
        foreach (var (path, bytes) in files) Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(location.Resources, path)));

        var picture = ServeAuction(7);
        // Auction returns the number of pictures it fetched. In imagesCache.json it records, keyed
        // by path below auction, a Unix time in seconds that lies in the future.
        Assert.Equal(1, await cache.Auction(location, None));
        Assert.Equal(picture, File.ReadAllBytes(Path.Combine(location.Resources, "auction", "assets", "lot_images", "vehicle_7.jpg")));
        var index = Data.Read<Dictionary<string, long>>(Path.Combine(location.Resources, "auction", "imagesCache.json"));
        Assert.True(index["assets/lot_images/vehicle_7.jpg"] > DateTimeOffset.UtcNow.ToUnixTimeSeconds());
    }

    [Fact]
    public async Task AuctionWatchWithNoGameMakesOnePassAndReturns()
    {
        // Two lots and no running game: WatchAuction makes one pass, reports once that 2 pictures
        // were loaded, and returns.
        ServeAuction(1, 2);
        var location = new CacheLocation(TestHome.Folder("watch"), true);
        var statuses = new List<string>();
        using var transport = ResourceCache.CreateTransport();

        await new ResourceCache(transport).WatchAuction(location, statuses.Add, None);

        Assert.Equal("Картинки аукциона обновлены. Загружено: 2.", Assert.Single(statuses));
    }

    [Fact]
    public async Task PrepareRecordsNewerSignedReleaseUnlessRejected()
    {
        // The update's bytes are the tunnel file, whose file version is higher than the
        // launcher's. Prepare records the release in updates/pending.json, and HasPending then
        // reports it.
        TestHome.Serve("/launcher/PRINELIX-Launcher.exe", TunnelFile);
        TestHome.ServeJson("/launcher/update.json", new LauncherUpdate("2.0.0", "/launcher/PRINELIX-Launcher.exe", TunnelFile.Length, TestHome.Sha(TunnelFile)));
        using var transport = new Transport();

        Assert.True(await Updater.Prepare(transport, null, None));
        Assert.Equal("2.0.0", Data.Read<LauncherUpdate>(Path.Combine(Data.Home, "updates", "pending.json")).Version);
        Assert.True(await Updater.HasPending());

        // A rejected.txt holding the release's SHA-256 makes Prepare refuse that release. The file
        // is removed afterwards because Data.Home is shared by the tests.
        var rejected = Path.Combine(Data.Home, "updates", "rejected.txt");
        File.WriteAllText(rejected, TestHome.Sha(TunnelFile));
        Assert.False(await Updater.Prepare(transport, null, None));
        File.Delete(rejected);
    }

    [Fact]
    public async Task InstallTunnelOnlyFromTheSignedRelease()
    {
        // The release must point at ExternalTunnel.DownloadUrl. Install writes the exe as PRINELIX
        // Tunnel.exe and keeps the same manifest bytes in download-metadata and in installed.json.
        TestHome.Serve(ExternalTunnel.DownloadUrl, TunnelFile);
        TestHome.ServeJson("/launcher/external-tunnel.json", new LauncherUpdate("2.0.0", ExternalTunnel.DownloadUrl, TunnelFile.Length, TestHome.Sha(TunnelFile)));
        var root = TestHome.Folder("tunnel");
        using var transport = new Transport();

        await ExternalTunnel.InstallInto(transport, new ProgressLog(), None, root, requireClosed: false);

        Assert.Equal(TunnelFile, File.ReadAllBytes(Path.Combine(root, "PRINELIX Tunnel.exe")));
        Assert.Equal(File.ReadAllBytes(Path.Combine(root, "download-metadata", "external-tunnel.json")),
            Data.Read<TunnelInstallation>(Path.Combine(root, "installed.json")).Manifest);

        // Flipping the last bit keeps the size but changes the SHA-256. Installing into other must
        // then throw and leave neither the exe nor the receipt.
        var changed = (byte[])TunnelFile.Clone();
        changed[^1] ^= 1;
        TestHome.Serve(ExternalTunnel.DownloadUrl, changed);
        var other = TestHome.Folder("tunnel");
        await Assert.ThrowsAsync<InvalidDataException>(() => ExternalTunnel.InstallInto(transport, new ProgressLog(), None, other, requireClosed: false));
        Assert.False(File.Exists(Path.Combine(other, "PRINELIX Tunnel.exe")));
        Assert.False(File.Exists(Path.Combine(other, "installed.json")));
    }

    [Fact]
    public async Task NewsComesFromServerElseBundled()
    {
        using var transport = new Transport();
        // With no news.json served, News returns the bundled launcher-offline item; once news.json
        // is served, its item is returned instead.
        Assert.Equal("launcher-offline", Assert.Single(await transport.News(None)).Id);

        TestHome.ServeJson("/launcher/news.json", new[] { new NewsItem("n1", "2026-12-01", "Заголовок", "Сервер", "Кратко", "", [], [], []) });
        Assert.Equal("n1", Assert.Single(await transport.News(None)).Id);
    }

    [Fact]
    public async Task UnverifiedManifestFallsBackToVerifiedCache()
    {
        var good = ServeGame();
        // With a metadata folder, the transport can keep the last manifest that passed its
        // signature check.
        using var transport = new Transport(metadataDirectory: TestHome.Folder("metadata"));
        Assert.Equal(good.ContentId, (await transport.Signed<Package>("game.json", None)).ContentId);

        // The changed manifest gets a .sig file of its own, so the server no longer signs it.
        // Signed is expected to return the earlier, verified content id.
        TestHome.ServeJson("/launcher/game.json", good with { ContentId = new string('c', 64) });
        TestHome.Serve("/launcher/game.json.sig", new byte[64]);
        Assert.Equal(good.ContentId, (await transport.Signed<Package>("game.json", None)).ContentId);
    }

    [Fact]
    public async Task PartialDownloadResumesByRangeAndEndsVerified()
    {
        // 300,000 random bytes, of which the first 100,000 already sit at the destination as a
        // partial file.
        var bytes = RandomNumberGenerator.GetBytes(300_000);
        TestHome.Serve("/launcher/part.bin", bytes);
        var destination = Path.Combine(TestHome.Folder("resume"), "part.bin");
        File.WriteAllBytes(destination, bytes[..100_000]);
        var progress = new ProgressLog();
        using var transport = new Transport();

        // Download gets the entry's size and SHA-256 and is expected to go on from the 100,000
        // bytes on disk. The server answers such a Range request with 206 and the bytes from that
        // offset.
        await transport.Download(new ArchiveEntry("/launcher/part.bin", bytes.Length, TestHome.Sha(bytes), "part.bin"), destination, progress, "Скачиваем", None);

        Assert.Equal(bytes, File.ReadAllBytes(destination));
        // Only the tail was asked for, and the file's title reaches the progress details.
        Assert.All(progress.Reports, r => Assert.True(r.Received >= 100_000));
        Assert.StartsWith("part.bin  ·  ", progress.Reports[^1].Details);
    }
}
