/*
 * Checks that a GTA San Andreas folder is complete and installs, repairs and launches the game and
 * its MTA client against a package manifest of paths, sizes and SHA-256 hashes. Every mutating
 * entry point first calls NotRunning, and Check is the shared comparison step. New content is
 * always written to a staging location first and moved into place only after every file has been
 * verified. Installs and full client updates download the package archive into a cache under
 * Data.Home named by the archive hash. Repairs and client swaps keep the previous files in a
 * timestamped backup and move them back if the swap fails.
 */
using System.IO.Compression;
using System.Diagnostics;
using System.Text.Json;

namespace Prinelix;

public sealed class Engine(Transport transport)
{
    /// <summary>
    /// Relative paths that a playable game folder must contain; BasicCheck requires each one, and
    /// Check in basic mode limits the manifest to these paths, compared case-insensitively.
    /// </summary>
    public static readonly string[] Required = ["gta_sa.exe", "eax.dll", "ogg.dll", "vorbis.dll", "vorbisFile.dll", "models/gta3.img", "models/gta_int.img", "models/player.img", "anim/ped.ifp", "data/handling.cfg"];
    /// <summary>
    /// Returns a list of problems, and an empty list means the folder passes; a blank folder gives
    /// one message without touching the disk.
    /// </summary>
    public static List<string> BasicCheck(string game)
    {
        if (string.IsNullOrWhiteSpace(game)) return ["Не выбрана папка GTA"];
        var missing = Required.Where(f => !File.Exists(Data.Within(game, f))).ToList();
        var exe = Data.Within(game, "gta_sa.exe");
        // A Windows executable starts with the bytes 'M','Z'; a file shorter than two bytes makes
        // ReadByte return -1 and is reported as well.
        if (File.Exists(exe)) { using var s = File.OpenRead(exe); if (s.ReadByte() != 'M' || s.ReadByte() != 'Z') missing.Add("gta_sa.exe не является Windows EXE"); }
        return missing;
    }
    /// <summary>
    /// Throws on the first of these process names found running; GetProcessesByName expects names
    /// without the .exe extension.
    /// </summary>
    public static void NotRunning()
    {
        string[] names = ["gta_sa", "proxy_sa", "Multi Theft Auto"];
        foreach (var name in names)
            if (Process.GetProcessesByName(name).Length != 0) throw new IOException("Закройте GTA и MTA перед установкой, восстановлением или переключением версии.");
    }
    /// <summary>
    /// The path is resolved to its drive root first, so the folder itself does not need to exist
    /// yet.
    /// </summary>
    public static void FreeSpace(string path, long bytes)
    {
        var root = Path.GetPathRoot(Path.GetFullPath(path))!;
        var drive = new DriveInfo(root);
        if (drive.AvailableFreeSpace < bytes) throw new IOException("Недостаточно места: нужно ещё примерно " + TransferProgress.Format(bytes) + ".");
    }
    /// <summary>
    /// Returns the manifest entries whose file is missing, has a different length or has a
    /// different SHA-256. The size is compared first so files with the wrong length are never
    /// hashed. Progress is reported before each file, so the last report reads count-1 of count.
    /// </summary>
    public static async Task<List<FileEntry>> Check(string root, Package package, IProgress<TransferProgress> progress, CancellationToken ct, bool basic = false, bool preserveClientConfiguration = false)
    {
        Data.Validate(package);
        var changed = new List<FileEntry>();
        var files = basic ? package.Files.Where(f => Required.Contains(f.Path, StringComparer.OrdinalIgnoreCase)).ToList() : package.Files;
        for (var i = 0; i < files.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            var f = files[i]; var p = Data.Within(root, f.Path);
            progress.Report(new("Проверяем: " + f.Path, i, files.Count));
            // With preserveClientConfiguration, a user file that exists is kept whatever its
            // content, but a missing user file is still reported as changed.
            if (preserveClientConfiguration && ClientConfiguration.IsUserFile(f.Path) && File.Exists(p)) continue;
            if (!File.Exists(p) || new FileInfo(p).Length != f.Size || await Data.Hash(p, ct) != f.Sha256) changed.Add(f);
        }
        return changed;
    }
    /// <summary>
    /// Accepts the archive only if it matches the manifest exactly. Each file entry must be listed,
    /// must appear once and must declare the manifest size, and its written bytes must hash to the
    /// manifest value. The first mismatch throws.
    /// </summary>
    internal static async Task Extract(string archive, string destination, Package package, IProgress<TransferProgress> progress, CancellationToken ct)
    {
        using var zip = ZipFile.OpenRead(archive);
        var expected = package.Files.ToDictionary(x => x.Path, StringComparer.OrdinalIgnoreCase); var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var e in zip.Entries)
        {
            // Names ending in '/' are directory entries and carry no data.
            ct.ThrowIfCancellationRequested(); if (e.FullName.EndsWith('/')) continue; var target = Data.Within(destination, e.FullName);
            // seen.Add returns false for a repeated name, so a duplicate entry is rejected even if
            // it matches the manifest.
            if (!expected.TryGetValue(e.FullName, out var expectedFile) || !seen.Add(e.FullName) || e.Length != expectedFile.Size) throw new InvalidDataException("Содержимое ZIP не соответствует манифесту");
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            // Uses a 256 KiB buffer with asynchronous file I/O.
            await using (var input = e.Open()) await using (var output = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.None, 262144, true)) await input.CopyToAsync(output, ct);
            // Extraction is not complete until the final bytes match the manifest.
            if (await Data.Hash(target, ct) != expectedFile.Sha256) throw new InvalidDataException("Файл из ZIP повреждён: " + expectedFile.Path);
            progress.Report(new("Распаковываем и проверяем: " + expectedFile.Path, seen.Count, expected.Count));
        }
        // Each accepted entry matched a distinct manifest key, so equal counts mean every manifest
        // file was extracted.
        if (seen.Count != expected.Count) throw new InvalidDataException("В ZIP отсутствуют файлы");
    }
    /// <summary>
    /// Builds the game in a sibling staging folder and then moves it onto the destination, which
    /// must be absent or empty. The space needed is package size plus archive size plus a 256L
    /// &lt;&lt; 20 margin (268,435,456 bytes).
    /// </summary>
    public async Task InstallGame(string destination, Package package, IProgress<TransferProgress> progress, CancellationToken ct)
    {
        NotRunning(); Data.Validate(package); destination = Path.GetFullPath(destination);
        if (Directory.Exists(destination) && Directory.EnumerateFileSystemEntries(destination).Any()) throw new IOException("Для чистой установки выберите пустую папку. Существующую игру можно подключить кнопкой «Указать папку».");
        FreeSpace(destination, package.TotalSize + package.Archive.Size + (256L << 20));
        var cache = Path.Combine(Data.Home, "downloads", package.Archive.Sha256 + ".zip"); await transport.Download(package.Archive, cache, progress, "Скачиваем GTA San Andreas", ct);
        // For D:\Games\GTA the stage is D:\Games\GTA.prinelix-install- followed by the first 12
        // characters of ContentId, which must be at least that long. A sibling keeps the final
        // Directory.Move on the same volume.
        var stage = destination.TrimEnd('\\') + ".prinelix-install-" + package.ContentId[..12]; Directory.CreateDirectory(stage);
        await Extract(cache, stage, package, progress, ct);
        ct.ThrowIfCancellationRequested();
        // The non-recursive Directory.Delete succeeds only on an empty folder, which the check
        // above guaranteed.
        if (Directory.Exists(destination)) Directory.Delete(destination);
        Directory.Move(stage, destination);
    }
    /// <summary>
    /// Downloads each changed file into .prinelix-repair inside the game folder before touching any
    /// game file. It then moves each old file into a per-run backup folder and the staged copy into
    /// place. repair.json records which paths existed beforehand, and completed.json is written
    /// only after every move succeeded.
    /// </summary>
    public async Task<string> RepairGame(string root, Package package, IProgress<TransferProgress> progress, CancellationToken ct)
    {
        NotRunning(); var changed = await Check(root, package, progress, ct); if (changed.Count == 0) return "Изменённых файлов не найдено.";
        FreeSpace(root, changed.Sum(f => f.Size) + (256L << 20));
        var staging = Path.Combine(root, ".prinelix-repair");
        // The UTC timestamp plus six hex characters of a new Guid keeps two repairs in the same
        // second from sharing a backup folder.
        var backup = Path.Combine(root, ".prinelix-backups", DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N")[..6]);
        foreach (var f in changed) await transport.Download(new(f.Url, f.Size, f.Sha256), Data.Within(staging, f.Path), progress, "Восстанавливаем: " + f.Path, ct);
        ct.ThrowIfCancellationRequested();
        Directory.CreateDirectory(backup);
        Data.Save(Path.Combine(backup, "repair.json"), changed.Select(f => new { f.Path, Existed = File.Exists(Data.Within(root, f.Path)) }).ToList());
        var published = new List<(string target, string previous, bool existed)>();
        try
        {
            foreach (var f in changed)
            {
                var target = Data.Within(root, f.Path); var previous = Data.Within(backup, f.Path); var existed = File.Exists(target);
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                if (existed) { Directory.CreateDirectory(Path.GetDirectoryName(previous)!); File.Move(target, previous); }
                // The entry is recorded before the staged file is moved, so a failing move still
                // gets the original restored by the catch block.
                published.Add((target, previous, existed));
                File.Move(Data.Within(staging, f.Path), target);
            }
        }
        catch
        {
            // Undoes the moves in reverse order: the new file is deleted and the previous file, if
            // one existed, is moved back.
            foreach (var item in Enumerable.Reverse(published))
            {
                if (File.Exists(item.target)) File.Delete(item.target);
                if (item.existed && File.Exists(item.previous)) File.Move(item.previous, item.target);
            }
            throw;
        }
        Data.Save(Path.Combine(backup, "completed.json"), new { Complete = true, Count = changed.Count });
        return $"Восстановлено файлов: {changed.Count}. Предыдущие версии сохранены: {backup}";
    }
    /// <summary>
    /// Keeps the client in MTA-&lt;build&gt; under the install root. An existing folder that
    /// already matches the manifest only gets its marker file refreshed. If the only differences
    /// are missing skins or user files, these are copied from bundled assets. Otherwise the archive
    /// is extracted to a unique stage, configuration is carried over, and the stage replaces the
    /// folder, with the old folder kept as a backup.
    /// </summary>
    public async Task<string> EnsureClient(string installRoot, string build, Package package, IProgress<TransferProgress> progress, CancellationToken ct, string? settingsSource = null)
    {
        NotRunning(); Data.ValidateClient(package); var target = Path.Combine(installRoot, "MTA-" + build);
        // Existing user configuration is preserved; missing user files are imported from the settings source.
        if (Directory.Exists(target))
        {
            ClientConfiguration.ImportMissing(settingsSource, target);
            EnsureClientDirectories(target);
            var changed = await Check(target, package, progress, ct, preserveClientConfiguration: true);
            if (changed.Count == 0)
            {
                var marker = Data.Within(target, "prinelix-package.json");
                var value = new { Build = build, package.ContentId };
                var expected = JsonSerializer.Serialize(value, Data.Json);
                // The size test keeps ReadAllText from loading an oversized marker, and the marker
                // is rewritten only when absent or different.
                if (!File.Exists(marker) || new FileInfo(marker).Length > 8192
                    || File.ReadAllText(marker) != expected) Data.Save(marker, value);
                return target;
            }
            // This route is taken only when each changed entry is missing outright and lies under
            // skins/ or is a user file. A present file with wrong content forces the full
            // download.
            if (changed.All(f => (f.Path.StartsWith("skins/", StringComparison.OrdinalIgnoreCase) || ClientConfiguration.IsUserFile(f.Path)) && !File.Exists(Data.Within(target, f.Path))))
            {
                var sources = new List<(FileEntry Item, string Source)>();
                // If any bundled file is missing, the whole archive is downloaded instead.
                foreach (var f in changed)
                {
                    string source;
                    try { source = Data.Asset("client-support/" + build + "/" + f.Path); }
                    catch (FileNotFoundException) { sources.Clear(); break; }
                    // A bundled file with the wrong hash aborts the whole call instead of falling
                    // back to the download.
                    if (await Data.Hash(source, ct) != f.Sha256) throw new InvalidDataException("Повреждён встроенный файл темы MTA");
                    sources.Add((f, source));
                }
                if (sources.Count == changed.Count)
                {
                    foreach (var (item, source) in sources)
                    {
                        ct.ThrowIfCancellationRequested();
                        var destination = Data.Within(target, item.Path); Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                        // overwrite is false because each destination was confirmed missing above.
                        File.Copy(source, destination, false);
                    }
                    Data.Save(Path.Combine(target, "prinelix-package.json"), new { Build = build, package.ContentId });
                    return target;
                }
            }
        }
        // The margin here is 128L << 20, or 134,217,728 bytes.
        FreeSpace(installRoot, package.TotalSize + package.Archive.Size + (128L << 20));
        var cache = Path.Combine(Data.Home, "downloads", package.Archive.Sha256 + ".zip"); await transport.Download(package.Archive, cache, progress, "Скачиваем MTA " + build, ct);
        // The Guid part makes each stage name unique, so a stage left over from an interrupted run
        // never collides.
        var suffix = package.ContentId[..12] + "-" + Guid.NewGuid().ToString("N")[..6];
        var stage = target + ".staging-" + suffix; Directory.CreateDirectory(stage);
        await Extract(cache, stage, package, progress, ct);
        EnsureClientDirectories(stage);
        Data.Save(Path.Combine(stage, "prinelix-package.json"), new { Build = build, package.ContentId });
        // Configuration from the existing client takes priority. The settings source is used only
        // for a fresh folder and only when CoreFile finds something in it.
        if (Directory.Exists(target)) ClientConfiguration.Preserve(target, stage);
        else if (!string.IsNullOrWhiteSpace(settingsSource) && ClientConfiguration.CoreFile(settingsSource) != null)
            ClientConfiguration.Preserve(settingsSource, stage);
        ct.ThrowIfCancellationRequested();
        var moved = target + ".backup-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N")[..6];
        if (Directory.Exists(target)) Directory.Move(target, moved);
        try { Directory.Move(stage, target); }
        catch { if (Directory.Exists(moved)) Directory.Move(moved, target); throw; }
        return target;
    }
    /// <summary>
    /// Creates the parent of a dummy file path so that each directory is resolved through
    /// Data.Within; the file itself is never created.
    /// </summary>
    public static void EnsureClientDirectories(string root)
    {
        foreach (var directory in new[] { "MTA/logs", "screenshots", "mods/deathmatch/resources" })
            Directory.CreateDirectory(Path.GetDirectoryName(Data.Within(root, directory + "/.prinelix-directory-check"))!);
    }
    /// <summary>
    /// Validates the game folder and the client files, creates the client directories and runs
    /// RegistrySetup before starting the client. The server URI must use the mtasa scheme with one
    /// fixed host and port 22003. The started process is passed to ClientLaunchMonitor and disposed
    /// when observation ends.
    /// </summary>
    public static async Task<ClientLaunchResult> Launch(string client, string game, string uri, CancellationToken ct, string? cacheRoot = null)
    {
        NotRunning();
        if (BasicCheck(game).Count > 0) throw new IOException("В папке отсутствуют необходимые файлы GTA.");
        foreach (var required in Data.RequiredClientFiles)
            if (!File.Exists(Data.Within(client, required))) throw new IOException("В клиенте MTA отсутствует обязательный файл: " + required);
        // The MTA configuration is brought in line with this game folder on every start.
        EnsureClientDirectories(client);
        await RegistrySetup.Ensure(client, game, ct, cacheRoot);
        var parsed = new Uri(uri); if (parsed.Scheme != "mtasa" || parsed.Host != "203.0.113.10" || parsed.Port != 22003) throw new InvalidDataException("Неизвестный адрес сервера");
        var p = new ProcessStartInfo(Path.Combine(client, "Multi Theft Auto.exe")) { WorkingDirectory = client, UseShellExecute = true }; p.ArgumentList.Add(uri);
        using var process = Process.Start(p) ?? throw new IOException("Не удалось создать процесс MTA");
        return await ClientLaunchMonitor.Observe(process, ct);
    }
}
