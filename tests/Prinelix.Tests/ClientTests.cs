using Xunit;

namespace Prinelix.Tests;

public class ClientTests
{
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
        Client(source, "24149", "24149", "<mainconfig><settings/></mainconfig>");
        Client(source, "23324", "24149");
        Directory.CreateDirectory(Path.Combine(source, "Cache", "resources"));
        Directory.CreateDirectory(Path.Combine(source, "Cache", "priv"));
        var destination = Path.Combine(temp, "latin");
        Directory.CreateDirectory(destination);
        var prefs = new Preferences { InstallRoot = source, GamePath = Path.Combine(temp, "gta") };
        var file = Path.Combine(temp, "settings.json");

        Assert.True(ClientPaths.PrepareAt(prefs, file, Path.Combine(temp, "journal.json"), destination));

        Assert.Equal("24149", RegistrySetup.ReadClientBuild(Path.Combine(destination, "MTA-24149")));
        Assert.True(Directory.Exists(Path.Combine(destination, "Cache", "priv")));
        Assert.False(Directory.Exists(Path.Combine(source, "MTA-24149")));
        // A client whose stamp names another build is not trusted and stays where it is.
        Assert.True(Directory.Exists(Path.Combine(source, "MTA-23324")));
        Assert.False(Directory.Exists(Path.Combine(destination, "MTA-23324")));
        var saved = Data.Read<Preferences>(file);
        Assert.Equal(destination, saved.InstallRoot);
        Assert.Equal(Path.Combine(destination, "MTA-24149"), saved.ClientSettingsSource);
        Assert.Equal(destination, prefs.InstallRoot);
        Assert.False(File.Exists(Path.Combine(temp, "journal.json")));
    }

    [Fact]
    public void GameSettingsSaveWritesOnlyEditedValuesAndKeepsBackup()
    {
        const string old = "<mainconfig>\n  <settings>\n    <nick>Old</nick>\n    <fov>70</fov>\n  </settings>\n</mainconfig>";
        var client = Client(TestHome.Folder("settings"), "24149", "24149", old);
        var core = Path.Combine(client, "MTA", "config", "coreconfig.xml");

        Assert.Throws<InvalidDataException>(() => GameSettings.Save(client, new Dictionary<string, string> { ["nick"] = "two words" }));
        Assert.Equal(old, File.ReadAllText(core));
        Assert.False(Directory.Exists(Path.Combine(client, "settings-backups")));

        var backup = GameSettings.Save(client, new Dictionary<string, string> { ["nick"] = "Player" });

        Assert.EndsWith(old.Replace("Old", "Player"), File.ReadAllText(core));
        Assert.Equal(old, File.ReadAllText(backup!));
        Assert.Equal("Player", GameSettings.Read(client)["nick"]);
    }
}
