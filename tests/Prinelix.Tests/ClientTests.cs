/*
 * Checks the launcher's rules for MTA client folders against folders built on disk. It covers
 * which clients count as verified by their package stamp, how PrepareAt moves them and saves new
 * preferences, and how coreconfig.xml settings are edited, imported and backed up. It also covers
 * which registry values a build calls for and how launch windows are classified. Most tests start
 * from the Client helper, and the builds used follow what the assertions show: 24149 and 23324 are
 * accepted, while 24160 is refused by the registry plan and replaced by NormalizeBuild.
 */
using Xunit;

namespace Prinelix.Tests;

public class ClientTests
{
    /// <summary>
    /// Creates root/MTA-&lt;build&gt; with a prinelix-package.json stamp naming stampBuild and a
    /// 64-character ContentId. Passing a stampBuild unlike build gives a client whose stamp
    /// disagrees with its folder name. When core is given it is written as
    /// MTA/config/coreconfig.xml; without it the client has no config at all.
    /// </summary>
    static string Client(string root, string build, string stampBuild, string? core = null)
    {
        var client = Path.Combine(root, "MTA-" + build);
        Directory.CreateDirectory(client);
        Data.Save(Path.Combine(client, "prinelix-package.json"), new { Build = stampBuild, ContentId = new string('a', 64) });
        if (core != null)
        {
            Directory.CreateDirectory(Path.Combine(client, "MTA", "config"));
            File.WriteAllText(Path.Combine(client, "MTA", "config", "coreconfig.xml"), core);
        }
        return client;
    }

    [Fact]
    public void PrepareAtMovesVerifiedClientsOutOfNonLatinFolder()
    {
        var temp = TestHome.Folder("paths");
        var source = Path.Combine(temp, "Игры");
        // The source folder name is in Cyrillic and the destination is Latin. The 24149 client has
        // a matching stamp and a config, while the 23324 one is stamped 24149 and has no config.
        Client(source, "24149", "24149", "<mainconfig><settings/></mainconfig>");
        Client(source, "23324", "24149");
        Directory.CreateDirectory(Path.Combine(source, "Cache", "resources"));
        Directory.CreateDirectory(Path.Combine(source, "Cache", "priv"));
        var destination = Path.Combine(temp, "latin");
        Directory.CreateDirectory(destination);
        // GamePath only fills out Preferences; PrepareAt is expected to rewrite InstallRoot both
        // in this object and in the settings file it saves.
        var prefs = new Preferences { InstallRoot = source, GamePath = Path.Combine(temp, "gta") };
        var file = Path.Combine(temp, "settings.json");

        // PrepareAt returns true here, and afterwards no journal file is left at the path it was
        // given.
        Assert.True(ClientPaths.PrepareAt(prefs, file, Path.Combine(temp, "journal.json"), destination));

        Assert.Equal("24149", RegistrySetup.ReadClientBuild(Path.Combine(destination, "MTA-24149")));
        // The Cache folder moves along with the verified client.
        Assert.True(Directory.Exists(Path.Combine(destination, "Cache", "priv")));
        Assert.False(Directory.Exists(Path.Combine(source, "MTA-24149")));
        // A client whose stamp names another build is not trusted and stays where it is.
        Assert.True(Directory.Exists(Path.Combine(source, "MTA-23324")));
        Assert.False(Directory.Exists(Path.Combine(destination, "MTA-23324")));
        // ClientSettingsSource ends up pointing at the moved 24149 client.
        var saved = Data.Read<Preferences>(file);
        Assert.Equal(destination, saved.InstallRoot);
        Assert.Equal(Path.Combine(destination, "MTA-24149"), saved.ClientSettingsSource);
        Assert.Equal(destination, prefs.InstallRoot);
        Assert.False(File.Exists(Path.Combine(temp, "journal.json")));
    }

    [Fact]
    public void ReadClientBuildRefusesMissingOversizedOrBrokenStamp()
    {
        var client = TestHome.Folder("stamp");
        var stamp = Path.Combine(client, "prinelix-package.json");
        // ReadClientBuild throws IOException in three cases: when there is no stamp file, when the
        // stamp is not valid JSON, and when the stamp has a 9000-character contentId, which the
        // test name calls oversized.
        Assert.Throws<IOException>(() => RegistrySetup.ReadClientBuild(client));
        File.WriteAllText(stamp, "{ broken");
        Assert.Throws<IOException>(() => RegistrySetup.ReadClientBuild(client));
        File.WriteAllText(stamp, "{\"build\":\"24149\",\"contentId\":\"" + new string('a', 9000) + "\"}");
        Assert.Throws<IOException>(() => RegistrySetup.ReadClientBuild(client));
    }

    [Fact]
    public void GameSettingsSaveWritesOnlyEditedValuesAndKeepsBackup()
    {
        // The config is indented with newlines so the test can check that saving keeps that layout
        // and changes only the edited element.
        const string old = "<mainconfig>\n  <settings>\n    <nick>Old</nick>\n    <fov>70</fov>\n  </settings>\n</mainconfig>";
        var client = Client(TestHome.Folder("settings"), "24149", "24149", old);
        var core = Path.Combine(client, "MTA", "config", "coreconfig.xml");

        // A nick with a space is refused with InvalidDataException before anything is written: the
        // core file is unchanged and no settings-backups folder appears.
        Assert.Throws<InvalidDataException>(() => GameSettings.Save(client, new Dictionary<string, string> { ["nick"] = "two words" }));
        Assert.Equal(old, File.ReadAllText(core));
        Assert.False(Directory.Exists(Path.Combine(client, "settings-backups")));

        // Save returns the path of a copy of the file as it was before the edit.
        var backup = GameSettings.Save(client, new Dictionary<string, string> { ["nick"] = "Player" });

        // EndsWith rather than Equal allows any text Save puts ahead of the original; the rest
        // must match exactly, with only Old changed to Player.
        Assert.EndsWith(old.Replace("Old", "Player"), File.ReadAllText(core));
        Assert.Equal(old, File.ReadAllText(backup!));
        Assert.Equal("Player", GameSettings.Read(client)["nick"]);
    }

    [Fact]
    public void ImportBacksUpTargetAndBringsSourceConfigIn()
    {
        var temp = TestHome.Folder("import");
        var source = Client(temp, "24160", "24160", "<mainconfig><settings><nick>Source</nick></settings></mainconfig>");
        var target = Client(temp, "24149", "24149", "<mainconfig><settings><nick>Target</nick></settings></mainconfig>");

        // Import brings the source config into the target and returns a backup path that
        // GameSettings.Read opens just as it opens a client folder.
        var backup = GameSettings.Import(source, target);

        Assert.Equal("Source", GameSettings.Read(target)["nick"]);
        Assert.Equal("Target", GameSettings.Read(backup)["nick"]);
        // Importing a client into itself throws IOException, and so does importing from a folder
        // with no config.
        Assert.Throws<IOException>(() => GameSettings.Import(target, target));
        Assert.Throws<IOException>(() => GameSettings.Import(TestHome.Folder("empty"), target));
    }

    [Fact]
    public void ClientConfigurationRules()
    {
        // Matching ignores case, so mta/CoreConfig.xml counts as a user file, while MTA/core.dll
        // does not.
        Assert.True(ClientConfiguration.IsUserFile("MTA/config/binds.xml"));
        Assert.True(ClientConfiguration.IsUserFile("mta/CoreConfig.xml"));
        Assert.False(ClientConfiguration.IsUserFile("MTA/core.dll"));

        var temp = TestHome.Folder("config");
        var legacyOnly = Path.Combine(temp, "legacy");
        // legacyOnly has its core file directly under MTA. The both client has one there and
        // another under MTA/config, and CoreFile picks the MTA/config one.
        Directory.CreateDirectory(Path.Combine(legacyOnly, "MTA"));
        File.WriteAllText(Path.Combine(legacyOnly, "MTA", "coreconfig.xml"), "<mainconfig/>");
        var both = Client(temp, "24149", "24149", "<mainconfig><settings/></mainconfig>");
        File.WriteAllText(Path.Combine(both, "MTA", "coreconfig.xml"), "<mainconfig/>");
        Assert.Equal(Path.Combine(both, "MTA", "config", "coreconfig.xml"), ClientConfiguration.CoreFile(both));

        // Nothing comes from a client into itself, into one with a core file, or from one without.
        var empty = TestHome.Folder("empty");
        Assert.False(ClientConfiguration.ImportMissing(legacyOnly, legacyOnly));
        Assert.False(ClientConfiguration.ImportMissing(legacyOnly, both));
        Assert.False(ClientConfiguration.ImportMissing(empty, TestHome.Folder("new")));
        // A legacy core file also lands in the newer place.
        Assert.True(ClientConfiguration.ImportMissing(legacyOnly, empty));
        Assert.Equal("<mainconfig/>", File.ReadAllText(Path.Combine(empty, "MTA", "config", "coreconfig.xml")));

        // For build 24149 the test expects the MTA-24160 folder in the same root. For 23324 it
        // expects the fallback, even though the same clients are present.
        Client(temp, "24160", "24160", "<mainconfig/>");
        Assert.Equal(Path.Combine(temp, "MTA-24160"), ClientConfiguration.SourceForBuild(temp, "24149", "fallback"));
        Assert.Equal("fallback", ClientConfiguration.SourceForBuild(temp, "23324", "fallback"));
    }

    [Fact]
    public void RegistryPlanFollowsBuildAndCache()
    {
        // With no cache path, build 23324 gets exactly these three values, in this order.
        var old = RegistrySetup.Expected("/c", "/g", null, "23324");
        Assert.Equal(["GTA:SA Path", "Last Install Location", "MaxLoaderThreads"], old.Select(v => v.Name));

        // With a cache path and build 24149, File Cache Path is set, and DumpFolder appears twice,
        // both times pointing at MTA/dumps/private under the client. Build 24160 makes Expected
        // throw.
        var current = RegistrySetup.Expected("/c", "/g", "/cache", "24149");
        Assert.Contains(current, v => v.Name == "File Cache Path" && (string)v.Value == "/cache");
        Assert.Equal(2, current.Count(v => v.Name == "DumpFolder" && (string)v.Value == Path.Combine("/c", "MTA", "dumps", "private")));
        Assert.Throws<InvalidDataException>(() => RegistrySetup.Expected("/c", "/g", null, "24160"));

        // The \command value quotes the client exe and passes %1, and a URL Protocol value is
        // present, which is how Windows registers a URL handler.
        var protocol = RegistrySetup.ProtocolValues("/c");
        Assert.Equal("\"" + Path.Combine("/c", "Multi Theft Auto.exe") + "\" \"%1\"", protocol.Single(v => v.Key.EndsWith(@"\command")).Value);
        Assert.Contains(protocol, v => v.Name == "URL Protocol");
    }

    [Fact]
    public void LaunchMonitorClassifiesWindows()
    {
        // Builds a non-game window of class #32770, the Windows dialog class.
        static ClientLaunchMonitor.Window Dialog(string title) => new(1, title, "#32770", false);
        var game = new ClientLaunchMonitor.Window(2, "MTA: San Andreas", "Grand theft auto San Andreas", true);

        // A runtime-library error dialog next to the game makes Classify throw. A dialog titled
        // like the game means the game window is not counted as opened, the game window alone
        // means it is opened, and with no game window Classify returns null.
        Assert.Throws<IOException>(() => ClientLaunchMonitor.Classify([game, Dialog("Microsoft Visual C++ Runtime Library")]));
        Assert.False(ClientLaunchMonitor.Classify([game, Dialog("MTA: San Andreas")])!.WindowOpened);
        Assert.True(ClientLaunchMonitor.Classify([game])!.WindowOpened);
        Assert.Null(ClientLaunchMonitor.Classify([game with { IsGame = false }]));
    }

    [Fact]
    public void NormalizeBuildReplacesUnknownBuild()
    {
        // NormalizeBuild returns true when it changes Build: 24160 becomes 24149, while 23324 is
        // left as it is and the call returns false.
        var prefs = new Preferences { Build = "24160" };
        Assert.True(prefs.NormalizeBuild());
        Assert.Equal("24149", prefs.Build);
        Assert.False(new Preferences { Build = "23324" }.NormalizeBuild());
    }
}
