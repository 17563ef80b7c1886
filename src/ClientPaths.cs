/*
 * Moves MTA client folders out of an install root whose full path has non-ASCII characters into a
 * per-user ASCII folder on the same drive. Prepare picks the destination and a journal file, and
 * PrepareAt does the work. PrepareAt builds or reloads a plan of folders with identities, checks
 * each folder, and creates the destination with a restricted ACL. It then saves the journal, moves
 * the folders and rewrites the preferences file with remapped paths. The journal is saved before
 * any move, and folders already at the target are accepted, so an interrupted run can be repeated
 * with the same source and destination to finish.
 */
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;

namespace Prinelix;

public static class ClientPaths
{
    /// <summary>
    /// True when every character of the full path is below 128, so the path is pure ASCII and needs
    /// no migration.
    /// </summary>
    public static bool Compatible(string root) => Path.GetFullPath(root).All(c => c < 128);

    // Use one private, Latin-only folder per Windows user.
    public static bool Prepare(Preferences prefs, string preferencesFile)
    {
        if (Compatible(prefs.InstallRoot)) return false;
        Engine.NotRunning();
        // The trailing separator is trimmed so that C:\Игры and C:\Игры\ give the same source, the
        // same hash and the same journal match.
        string source = Path.GetFullPath(prefs.InstallRoot).TrimEnd(Path.DirectorySeparatorChar);
        string sourceRoot = Path.GetPathRoot(source)!;
        // A UNC path starts with two backslashes, so network shares are refused here.
        if (sourceRoot.StartsWith(@"\\")) throw new IOException("Для MTA выберите локальную папку с латинским путём в разделе «Моя игра».");
        string sid = WindowsIdentity.GetCurrent().User?.Value ?? throw new IOException("Не удалось определить профиль Windows.");
        // The folder name is the first 16 hex characters of a SHA-256 over the SID, '|' and the
        // upper-cased source, lower-cased. Each Windows user and source folder gets its own stable
        // folder, and case variants of one source map to the same one.
        string userHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(sid + "|" + source.ToUpperInvariant())))[..16].ToLowerInvariant();
        string programData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        // ProgramData is used only when its path is ASCII and on the source's drive, because
        // PrepareAt rejects a destination on another root.
        string nativeParent = Compatible(programData) && string.Equals(Path.GetPathRoot(programData), sourceRoot, StringComparison.OrdinalIgnoreCase)
            ? programData
            : sourceRoot;
        return PrepareAt(prefs, preferencesFile, Path.Combine(Data.Home, "maintenance", "client-path-migration.json"),
            Path.Combine(nativeParent, "PRINELIX-" + userHash, "Game"));
    }

    internal static bool PrepareAt(Preferences prefs, string preferencesFile, string journal, string destination, Action<string>? afterMove = null)
    {
        // Derives a child folder by passing a boundary file name under it through Data.Within and
        // taking that file's directory.
        static string Child(string root, string name) =>
            Path.GetDirectoryName(Data.Within(root, name + "/.prinelix-path-boundary"))!;
        // The check is repeated so that direct callers also get false for ASCII roots. As a
        // result, a leftover journal is ignored once the preferences point at the new root.
        if (Compatible(prefs.InstallRoot)) return false;
        string source = Path.GetFullPath(prefs.InstallRoot).TrimEnd(Path.DirectorySeparatorChar);
        destination = Path.GetFullPath(destination).TrimEnd(Path.DirectorySeparatorChar);
        // Refuses a non-ASCII destination, a different drive, a source that is a drive root, and
        // either folder nested inside the other.
        if (!Compatible(destination) || !string.Equals(Path.GetPathRoot(source), Path.GetPathRoot(destination), StringComparison.OrdinalIgnoreCase)
            || source.Equals(Path.GetPathRoot(source), StringComparison.OrdinalIgnoreCase)
            || destination.StartsWith(source + @"\", StringComparison.OrdinalIgnoreCase)
            || source.StartsWith(destination + @"\", StringComparison.OrdinalIgnoreCase))
            throw new IOException("Для MTA нужна отдельная папка с латинским путём на том же диске.");
        Migration plan;
        if (File.Exists(journal))
        {
            // A journal larger than 16 KB is refused before parsing.
            if (new FileInfo(journal).Length > 16384) throw new IOException("Не удалось прочитать состояние переноса MTA.");
            plan = Data.Read<Migration>(journal);
            // A loaded plan must be for this exact source and destination, with at most three
            // uniquely named entries from the known set. Cache must carry identity 'cache', and
            // the others a hash accepted by Data.GoodHash.
            if (!string.Equals(plan.Source, source, StringComparison.OrdinalIgnoreCase) || !string.Equals(plan.Destination, destination, StringComparison.OrdinalIgnoreCase)
                || plan.Folders is not { Count: <= 3 } || plan.Folders.Select(f => f.Name).Distinct(StringComparer.OrdinalIgnoreCase).Count() != plan.Folders.Count
                || plan.Folders.Any(f => f.Name is not ("MTA-23324" or "MTA-24149" or "Cache")
                    || (f.Name == "Cache" ? f.Identity != "cache" : !Data.GoodHash(f.Identity))))
                throw new IOException("Не удалось продолжить перенос MTA. Выберите папку клиентов в разделе «Моя игра».");
        }
        else
        {
            var folders = new List<Folder>();
            // A client folder enters the plan only if it exists and TryIdentity confirms its build
            // and hashes its package file.
            foreach (string build in Builds)
            {
                string p = Child(source, "MTA-" + build);
                if (Directory.Exists(p) && TryIdentity(p, build) is { } identity) folders.Add(new("MTA-" + build, identity));
            }
            string cache = Child(source, "Cache");
            // Cache is moved only alongside at least one client, and only when it has both
            // resources and priv subfolders.
            if (folders.Count != 0 && Directory.Exists(Child(cache, "resources")) && Directory.Exists(Child(cache, "priv")))
                folders.Add(new("Cache", "cache"));
            plan = new(source, destination, folders);
        }
        foreach (var folder in plan.Folders)
        {
            string oldPath = Child(source, folder.Name), target = Child(destination, folder.Name);
            // A file at the target, or a folder present in both places, means the destination
            // already holds data; this throws before anything has moved.
            if (File.Exists(target) || (Directory.Exists(oldPath) && Directory.Exists(target)))
                throw new IOException("В новой папке уже есть MTA. Исходные файлы сохранены; выберите другую папку клиентов.");
            // On a resumed run a folder may already sit at the target, so it is checked there
            // instead, and its identity must still match the plan.
            string current = Directory.Exists(oldPath) ? oldPath : target;
            if (!Directory.Exists(current) || !Matches(current, folder))
                throw new IOException("Файлы MTA изменились во время переноса. Повторите проверку клиента.");
        }
        string currentClient = Path.Combine(source, "MTA-" + prefs.Build);
        // If a core file exists for the selected build in the source client or the already-moved
        // client, the settings source becomes the source client path, which Remap then points at
        // the destination.
        string? settings = ClientConfiguration.CoreFile(currentClient) != null || ClientConfiguration.CoreFile(Path.Combine(destination, "MTA-" + prefs.Build)) != null
            ? currentClient
            : prefs.ClientSettingsSource;
        CreatePrivateRoot(destination);
        // The journal is written after the root exists and before the first move, so an
        // interruption leaves a plan for the next run to resume.
        Data.Save(journal, plan);
        foreach (var folder in plan.Folders)
        {
            string oldPath = Child(source, folder.Name), target = Child(destination, folder.Name);
            // Folders moved in an earlier run are skipped.
            if (!Directory.Exists(oldPath)) continue;
            Directory.Move(oldPath, target);
            afterMove?.Invoke(folder.Name);
        }
        if (plan.Folders.Any(f => f.Name == "Cache"))
            ResourceCache.PreserveReceipts(Path.Combine(source, "Cache", "resources"), Path.Combine(destination, "Cache", "resources"));
        // Maps a path equal to or inside a moved source folder onto the same relative path under
        // the destination. For example, C:\Игры\MTA-24149\gta.exe with destination
        // C:\PRINELIX-x\Game becomes C:\PRINELIX-x\Game\MTA-24149\gta.exe. Other paths and blank
        // values come back unchanged.
        string Remap(string? value)
        {
            if (string.IsNullOrWhiteSpace(value)) return value!;
            string full = Path.GetFullPath(value);
            foreach (var folder in plan.Folders)
            {
                string oldPath = Path.Combine(source, folder.Name), target = Path.Combine(destination, folder.Name);
                if (full.Equals(oldPath, StringComparison.OrdinalIgnoreCase)) return target;
                if (full.StartsWith(oldPath + @"\", StringComparison.OrdinalIgnoreCase)) return target + full[oldPath.Length..];
            }
            return value;
        }
        var next = new Preferences
        {
            InstallRoot = destination,
            GamePath = Remap(prefs.GamePath),
            Build = prefs.Build,
            CheckedPath = Remap(prefs.CheckedPath),
            CheckedContentId = prefs.CheckedContentId,
            HasModifications = prefs.HasModifications,
            PreloadResources = prefs.PreloadResources,
            ClientSettingsSource = Remap(settings)
        };
        // Preferences are saved to disk before the in-memory object changes, and the journal is
        // deleted only afterwards, so a failed save leaves the journal in place for a retry.
        Data.Save(preferencesFile, next);
        prefs.InstallRoot = next.InstallRoot;
        prefs.GamePath = next.GamePath;
        prefs.CheckedPath = next.CheckedPath;
        prefs.ClientSettingsSource = next.ClientSettingsSource;
        // A failed delete is ignored, because once the saved root is ASCII the Compatible check
        // returns false before the journal is read.
        try { File.Delete(journal); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        return true;
    }

    /// <summary>
    /// Client builds scanned in order; their folders are named MTA- plus the build.
    /// </summary>
    private static readonly string[] Builds = ["23324", "24149"];
    private sealed record Folder(string Name, string Identity);
    /// <summary>
    /// Shape of the journal: the planned source, destination and folders to move.
    /// </summary>
    private sealed record Migration(string Source, string Destination, List<Folder> Folders);

    /// <summary>
    /// Returns the upper-case hex SHA-256 of the client's prinelix-package.json when RegistrySetup
    /// reports the expected build and the file is at most 8192 bytes. Returns null on a build
    /// mismatch, an oversized file or an IOException.
    /// </summary>
    private static string? TryIdentity(string client, string build)
    {
        try
        {
            if (RegistrySetup.ReadClientBuild(client) != build) return null;
            using var stream = File.OpenRead(Data.Within(client, "prinelix-package.json"));
            if (stream.Length > 8192) return null;
            return Convert.ToHexString(SHA256.HashData(stream));
        }
        catch (IOException) { return null; }
    }

    /// <summary>
    /// For client folders, the name minus its 'MTA-' prefix is the build, so MTA-24149 is re-hashed
    /// as build 24149 and compared with the planned identity.
    /// </summary>
    private static bool Matches(string directory, Folder folder) => folder.Name == "Cache"
        ? folder.Identity == "cache" && Directory.Exists(Path.Combine(directory, "resources")) && Directory.Exists(Path.Combine(directory, "priv"))
        : TryIdentity(directory, folder.Name[4..]) == folder.Identity;

    private static void CreatePrivateRoot(string root)
    {
        // Called for its effect alone; the returned path is discarded.
        Data.Within(root, ".prinelix-path-boundary");
        // An existing root keeps its current ACL, so the restriction applies only when this method
        // creates the folder.
        if (Directory.Exists(root)) return;
        var info = Directory.CreateDirectory(root);
        var owner = WindowsIdentity.GetCurrent().User ?? throw new IOException("Не удалось определить профиль Windows.");

        var security = new DirectorySecurity();
        // Inheritance from the parent is cut off and inherited rules are not copied, so only the
        // rules added below apply. These give full control to the current user, SYSTEM and
        // Administrators, inherited by subfolders and files.
        security.SetAccessRuleProtection(true, false);
        foreach (var sid in new[] { owner, new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null) })
            security.AddAccessRule(new FileSystemAccessRule(sid, FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
        info.SetAccessControl(security);
    }
}
