/*
 * Finds an existing Multi Theft Auto install and makes sure the machine registry points at the
 * launcher's client and GTA directories. Ensure reads the client build from its package stamp and
 * checks the registry with IsReady. If anything is missing, it restarts the current executable
 * elevated with --register and the paths, waits for it, and checks again. Register validates the
 * directories, lets Apply write the values and then verifies them with IsReady. Apply and IsReady
 * both walk the same list from Expected, so what is written and what is checked stay in step. The
 * mtasa protocol handler is written and checked only when ManageProtocol decides the existing
 * handler may be replaced.
 */
using Microsoft.Win32;
using System.IO;

namespace Prinelix;

public static partial class RegistrySetup
{
    internal const string BaseKey = @"SOFTWARE\Multi Theft Auto: San Andreas All";
    private const string Common = BaseKey + @"\Common";
    private const string Version = BaseKey + @"\1.6";
    internal const string ProtocolKey = @"SOFTWARE\Classes\mtasa";
    /// <summary>
    /// The built-in Users group SID. HasInstallerAccess looks for it in the base key's ACL, and
    /// GrantInstallerAccess adds it there.
    /// </summary>
    private static readonly System.Security.Principal.SecurityIdentifier Users = new(
        System.Security.Principal.WellKnownSidType.BuiltinUsersSid, null);
    /// <summary>
    /// A single expected registry value. Native selects the OS-native view; false selects the
    /// 32-bit view, which on a 64-bit OS is the WOW6432Node branch.
    /// </summary>
    internal sealed record RegistryWrite(bool Native, string Key, string Name, object Value,
        RegistryValueKind Kind);
    /// <summary>
    /// Deserialized from the package stamp JSON; only Build is used here.
    /// </summary>
    private sealed record ClientStamp(string Build, string ContentId);
    /// <summary>
    /// Reads a string value from the 32-bit HKLM view, where Apply stores the non-native values. A
    /// missing key, a missing value or a non-string value yields null, and so do access errors.
    /// </summary>
    private static string? Read(RegistryHive hive, string key, string name)
    {
        try
        {
            using var root = RegistryKey.OpenBaseKey(hive, RegistryView.Registry32);
            using var value = root.OpenSubKey(key);
            return value?.GetValue(name) as string;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or
                                   System.Security.SecurityException or IOException)
        {
            return null;
        }
    }

    /// <summary>
    /// Reads the build recorded in the client's prinelix-package.json stamp. A stamp that is
    /// missing, over 8 KiB or unreadable throws IOException.
    /// </summary>
    public static string ReadClientBuild(string client)
    {
        var stamp = Data.Within(client, "prinelix-package.json");
        // Size guard before parsing: for example, an 8193-byte stamp throws here without being
        // read.
        if (!File.Exists(stamp) || new FileInfo(stamp).Length > 8192)
            throw new IOException("Клиент MTA не установлен лаунчером.");
        try
        {
            // A stamp without a build is turned into the same IOException as malformed JSON, so
            // callers only need to handle IOException.
            return Data.Read<ClientStamp>(stamp).Build ?? throw new InvalidDataException();
        }
        catch (Exception ex) when (ex is System.Text.Json.JsonException or InvalidDataException)
        {
            throw new IOException("Не удалось прочитать сборку клиента MTA.", ex);
        }
    }

    /// <summary>
    /// Reads back the install and GTA paths that Apply writes, or ones left by another installer.
    /// </summary>
    public static (string? Install, string? Gta) Detect() =>
        (Read(RegistryHive.LocalMachine, Version, "Last Install Location"),
         Read(RegistryHive.LocalMachine, Common, "GTA:SA Path"));

    public static string? FileCachePath() =>
        Read(RegistryHive.LocalMachine, Common, "File Cache Path");

    /// <summary>
    /// Picks the first directory that ClientConfiguration.CoreFile accepts, as a source of existing
    /// client settings, or returns null.
    /// </summary>
    public static string? SettingsSource(string installRoot)
    {
        var registered = Detect().Install;
        // A registered install inside installRoot is dropped because the launcher's own folders
        // are tried last. The trailing backslash keeps C:\Games\LauncherX from counting as inside
        // C:\Games\Launcher.
        if (registered is not null &&
            Path.GetFullPath(registered).StartsWith(Path.GetFullPath(installRoot).TrimEnd('\\') + '\\',
                StringComparison.OrdinalIgnoreCase))
            registered = null;
        foreach (var candidate in new[]
        {
            registered,
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                "MTA San Andreas 1.6"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                "MTA San Andreas 1.6"),
            Path.Combine(installRoot, "MTA-24149"),
            Path.Combine(installRoot, "MTA-24160"),
            Path.Combine(installRoot, "MTA-23324")
        }.Where(path => !string.IsNullOrWhiteSpace(path)))
        {
            try
            {
                // The order of the candidates sets the priority. A candidate that throws an IO,
                // access or argument error is skipped instead of aborting the search.
                if (ClientConfiguration.CoreFile(candidate!) is not null)
                    return Path.GetFullPath(candidate!);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or
                                       ArgumentException)
            {
            }
        }
        return null;
    }

    public static async Task Ensure(string client, string game, CancellationToken ct,
        string? cacheRoot = null)
    {
        client = Path.GetFullPath(client);
        game = Path.GetFullPath(game);
        cacheRoot = cacheRoot is null ? null : Path.GetFullPath(cacheRoot);
        // Throws IOException when the client has no stamp, before any registry access or elevation
        // prompt.
        var build = ReadClientBuild(client);
        // This first check runs with the caller's rights. IsReady turns access errors into false,
        // so an unreadable state leads to the elevated run.
        using (var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,
            RegistryView.Registry32))
        using (var native = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,
            Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32))
            if (IsReady(machine, native, client, game, cacheRoot, build))
                return;
        // runas with UseShellExecute raises the UAC prompt. The child receives client, game and
        // the optional cacheRoot in that order.
        var psi = new System.Diagnostics.ProcessStartInfo(Environment.ProcessPath!)
        {
            UseShellExecute = true,
            Verb = "runas"
        };
        psi.ArgumentList.Add("--register");
        psi.ArgumentList.Add(client);
        psi.ArgumentList.Add(game);
        if (cacheRoot is not null)
            psi.ArgumentList.Add(cacheRoot);
        try
        {
            using var process = System.Diagnostics.Process.Start(psi) ??
                throw new IOException("Не удалось подготовить MTA.");
            // Cancelling ct stops only the wait; the elevated process keeps running.
            await process.WaitForExitAsync(ct);
            if (process.ExitCode != 0)
                throw new IOException("Не удалось подготовить MTA. Подтвердите запрос Windows и " +
                                      "повторите запуск.");
            using var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,
                RegistryView.Registry32);
            using var native = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,
                Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32);
            // Checked again after a zero exit code, because only the values this process can read
            // confirm that the setup finished.
            if (!IsReady(machine, native, client, game, cacheRoot, build))
                throw new IOException("Настройка MTA не завершена. Повторите запуск лаунчера.");
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // Process.Start throws Win32Exception when the elevation prompt is declined.
            throw new IOException("Настройка реестра отменена. Файлы установлены; разрешите UAC " +
                                  "при следующем запуске.");
        }
    }

    /// <summary>
    /// The body of the elevated run. It needs write access to HKLM and throws IOException if
    /// validation or the final check fails.
    /// </summary>
    public static void Register(string client, string game, string? cacheRoot = null)
    {
        client = Path.GetFullPath(client);
        game = Path.GetFullPath(game);
        var build = ReadClientBuild(client);
        // Any entry returned by Engine.BasicCheck counts as a rejected game directory.
        if (!File.Exists(Data.Within(client, "Multi Theft Auto.exe")) ||
            !File.Exists(Data.Within(client, "MTA/core.dll")) ||
            Engine.BasicCheck(game).Count > 0)
            throw new IOException("Некорректные каталоги установки MTA и GTA.");
        if (cacheRoot is not null)
        {
            cacheRoot = Path.GetFullPath(cacheRoot);
            if (!Directory.Exists(Path.Combine(cacheRoot, "resources")) ||
                !Directory.Exists(Path.Combine(cacheRoot, "priv")))
                throw new IOException("Не подготовлен каталог кэша MTA");
        }
        // Only build 24149 gets crash dump settings in Expected, so only then is the DumpFolder
        // directory created.
        if (build == "24149")
            Directory.CreateDirectory(Path.GetDirectoryName(
                Data.Within(client, @"MTA/dumps/private/.directory"))!);
        using var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,
            RegistryView.Registry32);
        using var native = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,
            Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32);
        Apply(machine, native, client, game, cacheRoot, build);
        if (!IsReady(machine, native, client, game, cacheRoot, build))
            throw new IOException("Не удалось завершить настройку MTA.");
    }

    /// <summary>
    /// The one list of values that Apply writes and IsReady checks. With a cacheRoot and build
    /// 24149 it has 3 + 1 + 2×3 = 10 entries.
    /// </summary>
    internal static List<RegistryWrite> Expected(string client, string game,
        string? cacheRoot, string build)
    {
        // Any other build, for example 24160, throws InvalidDataException. IsReady does not catch
        // it, so Ensure and Register fail before any write.
        if (build is not ("23324" or "24149"))
            throw new InvalidDataException("Неизвестная сборка MTA.");
        var values = new List<RegistryWrite>
        {
            new(false, Common, "GTA:SA Path", game, RegistryValueKind.String),
            new(false, Version, "Last Install Location", client, RegistryValueKind.String),
            new(true, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Image File Execution Options\gta_sa.exe",
                "MaxLoaderThreads", 1, RegistryValueKind.DWord)
        };
        if (cacheRoot is not null)
            values.Add(new(false, Common, "File Cache Path", cacheRoot, RegistryValueKind.String));
        if (build == "24149")
            foreach (var executable in new[] { "gta_sa.exe", "Multi Theft Auto.exe" })
            {
                var key = @"SOFTWARE\Microsoft\Windows\Windows Error Reporting\LocalDumps\" +
                          executable;
                values.Add(new(true, key, "DumpType", 1, RegistryValueKind.DWord));
                values.Add(new(true, key, "DumpCount", 10, RegistryValueKind.DWord));
                // Stored as ExpandString holding a literal full path. Matches reads it back
                // unexpanded for comparison.
                values.Add(new(true, key, "DumpFolder",
                    Path.Combine(client, "MTA", "dumps", "private"),
                    RegistryValueKind.ExpandString));
            }
        return values;
    }

    internal static void Apply(RegistryKey machine, RegistryKey native, string client, string game,
        string? cacheRoot, string build)
    {
        foreach (var value in Expected(client, game, cacheRoot, build))
        {
            // CreateSubKey opens or creates a writable key, so missing parents are created and
            // HKLM write rights are needed.
            using var key = (value.Native ? native : machine).CreateSubKey(value.Key)!;
            key.SetValue(value.Name, value.Value, value.Kind);
        }
        // An existing non-blank Installer Language is kept; "1033" is written only when it is
        // missing or blank, which is the state IsReady rejects.
        using (var version = machine.CreateSubKey(Version)!)
            if (version.GetValue("Installer Language") as string is not { } language ||
                string.IsNullOrWhiteSpace(language))
                version.SetValue("Installer Language", "1033", RegistryValueKind.String);
        // Runs after the writes above, which have created BaseKey, so GrantInstallerAccess can
        // open it.
        GrantInstallerAccess(machine);
        if (ManageProtocol(machine, client))
            foreach (var value in ProtocolValues(client))
            {
                using var key = machine.CreateSubKey(value.Key)!;
                key.SetValue(value.Name, value.Value, value.Kind);
            }
    }

    /// <summary>
    /// Returns false at the first value that is missing or different. Access and IO errors also
    /// give false, so callers treat both cases as not ready.
    /// </summary>
    internal static bool IsReady(RegistryKey machine, RegistryKey native, string client,
        string game, string? cacheRoot, string build)
    {
        try
        {
            foreach (var value in Expected(client, game, cacheRoot, build))
                if (!Matches(value.Native ? native : machine, value))
                    return false;
            using (var version = machine.OpenSubKey(Version))
                if (version?.GetValue("Installer Language") as string is not { } language ||
                    string.IsNullOrWhiteSpace(language))
                    return false;
            if (!HasInstallerAccess(machine))
                return false;
            if (ManageProtocol(machine, client))
                foreach (var value in ProtocolValues(client))
                    if (!Matches(machine, value))
                        return false;
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or
                                   System.Security.SecurityException or ArgumentException)
        {
            return false;
        }
    }

    private static bool Matches(RegistryKey root, RegistryWrite value)
    {
        using var key = root.OpenSubKey(value.Key);
        // GetValueKind throws IOException for a missing value name; IsReady catches it and returns
        // false.
        if (key is null || key.GetValueKind(value.Name) != value.Kind)
            return false;
        // DoNotExpandEnvironmentNames keeps ExpandString data as it was stored, so it can be
        // compared with the literal path.
        var stored = key.GetValue(value.Name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
        // Strings compare case-insensitively. DWords compare as boxed ints, so a stored 1 equals
        // an expected 1.
        return value.Value is string text
            ? stored is string actual &&
              string.Equals(actual, text, StringComparison.OrdinalIgnoreCase)
            : Equals(stored, value.Value);
    }

    /// <summary>
    /// True when BaseKey exists and some Allow rule for Users, inherited or explicit, includes
    /// FullControl, is container-inherited and is not InheritOnly.
    /// </summary>
    internal static bool HasInstallerAccess(RegistryKey root)
    {
        using var key = root.OpenSubKey(BaseKey);
        return key is not null &&
            key.GetAccessControl(System.Security.AccessControl.AccessControlSections.Access).GetAccessRules(true, true,
                typeof(System.Security.Principal.SecurityIdentifier)).Cast<System.Security.AccessControl.RegistryAccessRule>().Any(
                    rule => rule.IdentityReference.Equals(Users) &&
                        rule.AccessControlType == System.Security.AccessControl.AccessControlType.Allow &&
                        (rule.RegistryRights & System.Security.AccessControl.RegistryRights.FullControl) ==
                            System.Security.AccessControl.RegistryRights.FullControl &&
                        (rule.InheritanceFlags &
                            System.Security.AccessControl.InheritanceFlags.ContainerInherit) != 0 &&
                        (rule.PropagationFlags &
                            System.Security.AccessControl.PropagationFlags.InheritOnly) == 0);
    }

    private static void GrantInstallerAccess(RegistryKey root)
    {
        // Skips the ACL change when a suitable rule already exists, so repeated runs add no
        // duplicate rules.
        if (HasInstallerAccess(root))
            return;
        // Opened with only ReadPermissions and ChangePermissions, which is all that is needed to
        // edit the ACL.
        using var key = root.OpenSubKey(BaseKey,
            RegistryKeyPermissionCheck.ReadWriteSubTree,
            System.Security.AccessControl.RegistryRights.ReadPermissions |
            System.Security.AccessControl.RegistryRights.ChangePermissions) ??
            throw new IOException("Не удалось настроить доступ MTA к реестру.");
        var security = key.GetAccessControl(System.Security.AccessControl.AccessControlSections.Access);
        // Built with ContainerInherit and PropagationFlags.None, which are exactly the flags
        // HasInstallerAccess requires.
        security.AddAccessRule(new System.Security.AccessControl.RegistryAccessRule(
            Users, System.Security.AccessControl.RegistryRights.FullControl,
            System.Security.AccessControl.InheritanceFlags.ContainerInherit,
            System.Security.AccessControl.PropagationFlags.None,
            System.Security.AccessControl.AccessControlType.Allow));
        key.SetAccessControl(security);
    }

    /// <summary>
    /// Four values registering the mtasa URL scheme. An empty name means the key's default value,
    /// and the command passes the URL as a quoted "%1".
    /// </summary>
    internal static List<RegistryWrite> ProtocolValues(string client) =>
    [
        new(false, ProtocolKey, "", "URL:MTA San Andreas Protocol", RegistryValueKind.String),
        new(false, ProtocolKey, "URL Protocol", "", RegistryValueKind.String),
        new(false, ProtocolKey + @"\DefaultIcon", "",
            Path.Combine(client, "Multi Theft Auto.exe"), RegistryValueKind.String),
        new(false, ProtocolKey + @"\shell\open\command", "",
            "\"" + Path.Combine(client, "Multi Theft Auto.exe") + "\" \"%1\"", RegistryValueKind.String)
    ];

    /// <summary>
    /// Decides whether the launcher may write the mtasa handler. True when there is no command, the
    /// command points at this client, it points at another client with a stamp, or its target is
    /// missing. False for an unparsable, relative or existing foreign target.
    /// </summary>
    private static bool ManageProtocol(RegistryKey root, string client)
    {
        using var key = root.OpenSubKey(ProtocolKey + @"\shell\open\command");
        if (key?.GetValue("") is not string command || string.IsNullOrWhiteSpace(command))
            return true;
        // Variables such as %ProgramFiles% are expanded before the executable path is extracted.
        var expanded = Environment.ExpandEnvironmentVariables(command.Trim());
        string? executable = null;
        if (expanded.StartsWith('"'))
        {
            // end > 1 rejects an empty quoted path such as "" at the start.
            var end = expanded.IndexOf('"', 1);
            if (end > 1)
                executable = expanded[1..end];
        }
        else
        {
            // An unquoted command must start with a path ending in .exe that contains no spaces.
            // For example, C:\Tools\mta.exe %1 yields C:\Tools\mta.exe.
            var match = System.Text.RegularExpressions.Regex.Match(expanded,
                @"^(\S+\.exe)(?:\s|$)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            if (match.Success)
                executable = match.Groups[1].Value;
        }
        if (executable is null || !Path.IsPathFullyQualified(executable))
            return false;
        if (string.Equals(executable, Path.Combine(client, "Multi Theft Auto.exe"),
            StringComparison.OrdinalIgnoreCase))
            return true;
        try
        {
            // Another Multi Theft Auto.exe whose folder has a readable stamp is treated as
            // launcher-managed, so the handler may be repointed.
            if (Path.GetFileName(executable).Equals("Multi Theft Auto.exe",
                StringComparison.OrdinalIgnoreCase))
                try
                {
                    ReadClientBuild(Path.GetDirectoryName(executable)!);
                    return true;
                }
                catch (IOException)
                {
                }
            // Existence probe: an existing foreign target is left alone. A missing file or
            // directory throws into the catches below, which allow replacement.
            _ = File.GetAttributes(executable);
            return false;
        }
        catch (FileNotFoundException)
        {
            return true;
        }
        catch (DirectoryNotFoundException)
        {
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or
                                   System.Security.SecurityException or ArgumentException)
        {
            // Other access or path errors leave the existing handler untouched.
            return false;
        }
    }
}
