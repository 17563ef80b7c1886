/*
 * Carries a user's MTA configuration from one client directory to another. CoreFile locates
 * coreconfig.xml, checking MTA/config before the MTA root. ImportMissing copies only when the
 * target has no core file, and it keeps existing files. Preserve copies the MTA/config tree and
 * the three root-level files, then places the root coreconfig.xml into MTA/config where needed.
 * Any link inside the config tree aborts the copy.
 */
using System;
using System.IO;

namespace Prinelix;

public static class ClientConfiguration
{
    /// <summary>
    /// Root-level files that predate the MTA/config folder; they are matched against relative paths
    /// case-insensitively.
    /// </summary>
    static readonly string[] LegacyFiles = { "MTA/coreconfig.xml", "MTA/servercache.xml", "MTA/chatboxpresets.xml" };
    /// <summary>
    /// For example, "mta/config/a.xml" and "MTA/CoreConfig.xml" are user files, while
    /// "MTA/other.xml" is not.
    /// </summary>
    public static bool IsUserFile(string relative)
        => relative.StartsWith("MTA/config/", StringComparison.OrdinalIgnoreCase) || Array.Exists(LegacyFiles, x => string.Equals(x, relative, StringComparison.OrdinalIgnoreCase));
    public static string? CoreFile(string client)
    {
        foreach (var relative in new[] { "MTA/config/coreconfig.xml", "MTA/coreconfig.xml" })
        {
            var file = Data.Within(client, relative);
            if (File.Exists(file)) return file;
        }
        return null;
    }
    /// <summary>
    /// Only build "24149" is redirected, and only when MTA-24160 under installRoot holds a core
    /// file; every other case returns fallback.
    /// </summary>
    public static string SourceForBuild(string installRoot, string build, string fallback)
    {
        if (build == "24149")
        {
            var legacy = Path.Combine(installRoot, "MTA-24160");
            if (CoreFile(legacy) is not null) return legacy;
        }
        return fallback;
    }
    public static bool ImportMissing(string source, string target)
    {
        // Returns false without copying when the source is blank, when both paths resolve to the
        // same folder (ignoring case and a trailing backslash), when the target already has a core
        // file, or when the source has none.
        if (string.IsNullOrWhiteSpace(source) || string.Equals(Path.GetFullPath(source).TrimEnd('\\'), Path.GetFullPath(target).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase) || CoreFile(target) is not null || CoreFile(source) is null) return false;
        // Overwrite is off, so any file already in the target is kept.
        Preserve(source, target, false);
        return true;
    }
    public static void Preserve(string existingClient, string newClient, bool overwrite = true)
    {
        // GetDirectoryName strips the placeholder ".directory" name, so the check is on the folder
        // that would contain it.
        if (Directory.Exists(Path.GetDirectoryName(Data.Within(existingClient, "MTA/config/.directory"))!))
            CopyDirectory(existingClient, newClient, "MTA/config", overwrite);
        foreach (var relative in LegacyFiles)
            if (File.Exists(Data.Within(existingClient, relative))) CopyFile(existingClient, newClient, relative, overwrite);

        var targetCore = Data.Within(newClient, "MTA/config/coreconfig.xml");
        var legacyTarget = Data.Within(newClient, "MTA/coreconfig.xml");
        // Copies the root coreconfig.xml into MTA/config when the target lacks one there, or when
        // overwriting and the source had only the root copy. Example: a source with only
        // MTA/coreconfig.xml ends up with both target locations filled.
        if ((!File.Exists(targetCore) || overwrite && !File.Exists(Data.Within(existingClient, "MTA/config/coreconfig.xml"))) && File.Exists(legacyTarget))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(targetCore)!);
            File.Copy(legacyTarget, targetCore, overwrite);
        }
    }
    static void CopyDirectory(string sourceRoot, string destinationRoot, string relative, bool overwrite)
    {
        var info = new DirectoryInfo(Path.GetDirectoryName(Data.Within(sourceRoot, relative + "/.directory"))!);
        foreach (var entry in info.EnumerateFileSystemInfos())
        {
            // A symlink or junction throws before it is followed; files copied earlier in the walk
            // stay copied.
            if (entry.Attributes.HasFlag(FileAttributes.ReparsePoint))
                throw new IOException("Конфигурация MTA содержит ссылку; исходная установка сохранена.");
            var child = relative + "/" + entry.Name;
            if (entry is DirectoryInfo) CopyDirectory(sourceRoot, destinationRoot, child, overwrite);
            else CopyFile(sourceRoot, destinationRoot, child, overwrite);
        }
    }
    static void CopyFile(string sourceRoot, string destinationRoot, string relative, bool overwrite)
    {
        var source = Data.Within(sourceRoot, relative); var target = Data.Within(destinationRoot, relative);
        // Without overwrite, an existing target is skipped instead of making File.Copy throw.
        Directory.CreateDirectory(Path.GetDirectoryName(target)!); if (overwrite || !File.Exists(target)) File.Copy(source, target, overwrite);
    }
}
