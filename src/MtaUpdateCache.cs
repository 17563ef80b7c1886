using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security;
using System.Threading;
using System.Threading.Tasks;

namespace Prinelix;

public static class MtaUpdateCache
{
    /// <summary>
    /// Before BeginStartup runs, BeforeLaunch awaits this completed placeholder and proceeds at
    /// once.
    /// </summary>
    public static Task<UpdateCacheCleanup> Startup { get; private set; } =
        Task.FromResult(new UpdateCacheCleanup(false, 0, 0, 0, false));

    public static string VersionRoot =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "MTA San Andreas All", "1.6");

    public static void BeginStartup()
    {
        Startup = Task.Run(() => CleanAndReport());
    }

    // Join the early task before every launch. A slow caller gives it more time;
    // if it reports a live client, only the current launch is refused.
    public static async Task<UpdateCacheCleanup> BeforeLaunch(CancellationToken token)
    {
        // Cancelling the token abandons only the wait; the startup cleanup keeps running in the
        // background.
        await Startup.WaitAsync(token);
        // The second pass catches files written since startup; its result, not the startup one,
        // decides this launch.
        return await Task.Run(() => CleanAndReport(), token);
    }

    private static UpdateCacheCleanup CleanAndReport()
    {
        var result = Clean(VersionRoot, IsRunning);
        try
        {
            Data.Save(Path.Combine(Data.Home, "maintenance", "mta-update-cache.json"),
                new { CheckedUtc = DateTimeOffset.UtcNow, result });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Cleanup is valuable, but diagnostics cannot stop a player from joining.
        }
        return result;
    }

    private static bool IsRunning()
    {
        foreach (var name in new[] { "gta_sa", "proxy_sa", "Multi Theft Auto" })
        {
            // GetProcessesByName returns a new Process per match; each is disposed even after an
            // early true.
            var processes = Process.GetProcessesByName(name);
            try
            {
                if (processes.Length > 0) return true;
            }
            finally
            {
                foreach (var process in processes) process.Dispose();
            }
        }
        return false;
    }

    // Exposed with injectable process knowledge so the safety rules are testable
    // without depending on whether a game is actually running.
    internal static UpdateCacheCleanup Clean(string versionRoot, Func<bool> gameRunning)
    {
        // Nothing is removed while the game runs, since it may still use these files.
        if (gameRunning()) return new(true, 0, 0, 0, false);
        versionRoot = Path.GetFullPath(versionRoot);
        int files = 0; int failed = 0; int links = 0; bool stopped = false; bool deferred = false;
        var clock = Stopwatch.StartNew();
        var lastGameCheck = TimeSpan.Zero;

        // Check before entry and then no more than every 250 ms. Cleanup is
        // cooperative: once a process has opened a file, Windows grants no lock.
        bool Stop()
        {
            // Past ten seconds the walk ends and the result is marked stopped; remaining files
            // wait for the next launch.
            if (clock.Elapsed > TimeSpan.FromSeconds(10))
            {
                stopped = true;
                return true;
            }
            if (clock.Elapsed - lastGameCheck > TimeSpan.FromMilliseconds(250))
            {
                lastGameCheck = clock.Elapsed;
                if (gameRunning())
                {
                    deferred = true;
                    return true;
                }
            }
            // Once a live game has been seen, every later call keeps returning true, so the walk
            // never resumes within this run.
            return deferred;
        }

        void Clear(string relative)
        {
            if (Stop()) return;
            string path;
            // An IOException from Data.Within is counted as a link and the entry is skipped
            // without being touched.
            try { path = Data.Within(versionRoot, relative); }
            catch (IOException) { links++; return; }
            try
            {
                if (!Directory.Exists(path) && !File.Exists(path)) return;
                var attributes = File.GetAttributes(path);
                // Never enter or rewrite through an extracted/linked target.
                if (attributes.HasFlag(FileAttributes.ReparsePoint)) { links++; return; }
                if (attributes.HasFlag(FileAttributes.Directory))
                {
                    // A folder's contents go before the folder itself.
                    foreach (var child in Directory.EnumerateFileSystemEntries(path))
                    {
                        if (Stop()) return;
                        Clear(relative + "/" + Path.GetFileName(child));
                    }
                    // Only emptied subfolders are removed, never upcache or temp themselves.
                    if (relative.Contains('/') && !Directory.EnumerateFileSystemEntries(path).Any())
                        Directory.Delete(path);
                }
                else
                {
                    // File.Delete fails on a read-only file, so the flag is cleared first.
                    if (attributes.HasFlag(FileAttributes.ReadOnly))
                        File.SetAttributes(path, attributes & ~FileAttributes.ReadOnly);
                    File.Delete(path);
                    files++;
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecurityException)
            { failed++; }
        }

        // Only the update cache (upcache) and the temp folder are cleared.
        foreach (var relative in new[] { "upcache", "temp" }) Clear(relative);
        // Example: 12 files removed, 1 locked, 0 links, finished in time gives (false, 12, 1, 0,
        // false).
        return new(deferred, files, failed, links, stopped);
    }
}
