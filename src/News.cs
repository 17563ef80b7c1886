/*
 * Holds the launcher's shared data: blog news records, user preferences, transfer progress figures
 * and a static helper class. The helpers read and write JSON, extract embedded assets and compute
 * SHA-256 hashes. They also check package manifests. Validate checks counts, hashes and duplicate
 * paths, then passes each file path through Within. ValidateClient runs Validate and then requires
 * every entry of RequiredClientFiles. Read and Save share one JSON options object, so a file
 * written by Save reads back with Read.
 */
namespace Prinelix;

/// <summary>Новость из блога сервера.</summary>
public sealed record NewsItem(
    string Id, string Date, string Title, string Label, string Summary, string Notice,
    List<NewsSection> Sections, List<NewsImage> Images, List<NewsLink> Sources);

/// <summary>Настройки хранятся в %LocalAppData% и не затрагивают игровые файлы MTA.</summary>
public sealed class Preferences
{
    public string GamePath { get; set; } = "";

    /// <summary>Куда ставится отдельная копия игры.</summary>
    public string InstallRoot { get; set; } =
        System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PRINELIX", "Game");

    public string Build { get; set; } = "24149";
    /// <summary>Путь к файлу, для которого уже была явно подтверждена версия клиента.</summary>
    public string CheckedPath { get; set; } = "";
    public string CheckedContentId { get; set; } = "";
    public bool PreloadResources { get; set; } = true;
    public string ClientSettingsSource { get; set; } = "";
    public bool HasModifications { get; set; }

    /// <summary>Допустимы сборки 23324 и 24149; любая другая заменяется на 24149.</summary>
    public bool NormalizeBuild()
    {
        // Returns true only when the value was replaced. For example, an empty string or "23000"
        // becomes "24149" and the method returns true, while "23324" is kept and it returns false.
        if (Build is "23324" or "24149") return false;
        Build = "24149";
        return true;
    }
}

/// <summary>Вычисленная статистика передачи для панели прогресса (одинакова у скачивания архива и
/// установки его в игру): чем выполнен шаг и как далеко.</summary>
public sealed record TransferProgress(string Title, long Received, long Total, double BytesPerSecond = 0)
{
    /// <summary>A note on the step, such as the file or the retry, shown before the counts.</summary>
    public TransferProgress(string title, string? note, long received, long total, double bytesPerSecond)
        : this(title, received, total, bytesPerSecond) => Note = note;
    public string? Note { get; init; }
    /// <summary>
    /// A zero or negative Total gives 0 rather than dividing by zero. The clamp caps overshoot, so
    /// Received 150 of Total 100 shows 100.
    /// </summary>
    public double Percent => Total > 0 ? Math.Clamp(100.0 * Received / Total, 0, 100) : 0;
    /// <summary>
    /// The note prefix appears only when Note is non-empty, and the speed only when it is positive.
    /// For example, a null note with 1048576 of 2097152 bytes at speed 0 gives "1.0 МиБ / 2.0 МиБ".
    /// </summary>
    public string Details =>
        (string.IsNullOrEmpty(Note) ? "" : Note + "  ·  ") +
        $"{Format(Received)} / {Format(Total)}" + (BytesPerSecond > 0 ? $"  ·  {Format((long)BytesPerSecond)}/с" : "");
    /// <summary>
    /// Values below 1073741824 bytes (1 GiB) show in MiB with one decimal, larger ones in GiB with
    /// two. For example, 1572864 gives "1.5 МиБ" and 1073741824 gives "1.00 ГиБ".
    /// </summary>
    public static string Format(long b) => b < 1073741824 ? $"{b / 1048576.0:0.0} МиБ" : $"{b / 1073741824.0:0.00} ГиБ";
}

public static class Data
{
    /// <summary>Адрес блога сервера.</summary>
    public const string Origin = "http://203.0.113.10:8090";
    /// <summary>Браузерный User-Agent может попасть под фильтры веб-сервера и вернуть 403.</summary>
    public const string UserAgent = "PRINELIX-Launcher/1.0";
    public static readonly string Home = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PRINELIX", "Launcher");
    /// <summary>
    /// Writing uses camelCase, and reading ignores case, so both camelCase and PascalCase property
    /// names load.
    /// </summary>
    public static readonly System.Text.Json.JsonSerializerOptions Json = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
        PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase
    };

    /// <summary>
    /// Paths are relative and use forward slashes. ValidateClient compares them with the manifest
    /// case-insensitively.
    /// </summary>
    public static readonly string[] RequiredClientFiles = [
        "Multi Theft Auto.exe",
        "MTA/core.dll", "MTA/cgui.dll", "MTA/netc.dll",
        "mods/deathmatch/client.dll",
        "skins/Default 2023/CGUI.xml",
        "skins/Default 2023/CGUI.is.xml",
        "skins/Default 2023/CGUI.lnf.xml",
        "skins/Default 2023/CGUI.png"];

    /// <summary>
    /// Finds the embedded resource whose name, with backslashes turned into forward slashes, equals
    /// "Assets/" plus name. It copies the resource to disk and returns the on-disk path. A missing
    /// resource throws FileNotFoundException.
    /// </summary>
    public static string Asset(string name)
    {
        var assembly = typeof(Data).Assembly;
        var resource = assembly.GetManifestResourceNames()
            .FirstOrDefault(n => n.Replace('\\', '/') == "Assets/" + name.Replace('\\', '/'))
            ?? throw new FileNotFoundException("Нет встроенного ресурса: " + name);
        // The folder name includes the Updater.Current version parts, so each version extracts
        // into its own folder.
        var destination = Path.Combine(Home, $"bundled-{Updater.Current.Major}.{Updater.Current.Minor}.{Updater.Current.Build}", name);
        using var stream = assembly.GetManifestResourceStream(resource)!;
        using var memory = new MemoryStream();
        stream.CopyTo(memory);
        var bytes = memory.ToArray();
        // The existing file is compared byte by byte, and the write is skipped when the contents
        // already match.
        if (!File.Exists(destination) || !File.ReadAllBytes(destination).SequenceEqual(bytes))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            File.WriteAllBytes(destination, bytes);
        }
        return destination;
    }

    /// <summary>
    /// JSON that deserializes to null, such as the literal null, throws InvalidDataException
    /// instead of returning null.
    /// </summary>
    public static T Read<T>(string file) =>
        System.Text.Json.JsonSerializer.Deserialize<T>(File.ReadAllText(file), Json) ?? throw new InvalidDataException("Пустой JSON");

    public static void Save<T>(string file, T value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file))!);
        // Serializing to a .tmp file and then moving it over the target replaces the file by
        // rename rather than writing it in place.
        File.WriteAllText(file + ".tmp", System.Text.Json.JsonSerializer.Serialize(value, Json));
        File.Move(file + ".tmp", file, true);
    }

    public static async Task<string> Hash(string file, CancellationToken ct = default)
    {
        await using var s = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20, true);
        // The result is 64 lowercase hex characters, the form GoodHash accepts.
        return Convert.ToHexString(await System.Security.Cryptography.SHA256.HashDataAsync(s, ct)).ToLowerInvariant();
    }

    public static string Within(string root, string relative)
    {
        // This rejects empty or rooted paths, colons, backslashes, and empty, "." or ".."
        // segments. It also rejects segments ending in a dot or a space, so "a//b" and "mods/../x"
        // both fail.
        if (string.IsNullOrWhiteSpace(relative) || Path.IsPathRooted(relative) || relative.Contains(':') || relative.Contains('\\') ||
            relative.Split('/').Any(s => s is "" or "." or ".." || s.EndsWith('.') || s.EndsWith(' ')))
            throw new InvalidDataException("Недопустимый путь в пакете");
        foreach (var part in relative.Split('/'))
            if (part.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
                || System.Text.RegularExpressions.Regex.IsMatch(part, @"^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(\.|$)", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                throw new InvalidDataException("Недопустимое имя файла");
        // Trimming the trailing separator keeps the prefix check below correct whether or not root
        // ends with one.
        root = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
        var path = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
        // Requiring the separator after root rejects "C:\GameX\f" for root "C:\Game" and rejects a
        // path equal to root itself.
        if (!path.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Путь вне каталога");
        // Walks every existing ancestor up to the drive root, including those above root, and
        // refuses if any is a reparse point.
        for (var d = new DirectoryInfo(Path.GetDirectoryName(path)!); d != null; d = d.Parent)
            if (d.Exists && d.Attributes.HasFlag(FileAttributes.ReparsePoint)) throw new IOException("Установка через ссылки и junction не поддерживается");
        if (File.Exists(path) && File.GetAttributes(path).HasFlag(FileAttributes.ReparsePoint)) throw new IOException("Файл является ссылкой");
        return path;
    }

    public static void Validate(Package p)
    {
        // A manifest must have 1 to 99999 files, a positive archive size, and 64-character hex
        // archive and content hashes.
        if (p.Files is not { Count: > 0 and < 100000 } || p.Archive.Size <= 0 || !GoodHash(p.Archive.Sha256) || !GoodHash(p.ContentId))
            throw new InvalidDataException("Некорректный манифест");
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Duplicate paths are found case-insensitively. Checking each path under the temp
        // directory applies Within's name rules without the real install root.
        foreach (var f in p.Files)
            if (!paths.Add(f.Path) || f.Size < 0 || !GoodHash(f.Sha256)) throw new InvalidDataException("Некорректный файл в манифесте");
            else Within(Path.GetTempPath(), f.Path);
    }

    /// <summary>
    /// Uri.IsHexDigit accepts both cases, so uppercase hashes pass too.
    /// </summary>
    public static bool GoodHash(string? s) => s is { Length: 64 } && s.All(Uri.IsHexDigit);

    public static void ValidateClient(Package package)
    {
        Validate(package);
        var paths = package.Files.Select(f => f.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Every missing required file is named in the error, not just the first.
        var missing = RequiredClientFiles.Where(f => !paths.Contains(f)).ToList();
        if (missing.Count > 0)
            throw new InvalidDataException("Неполный пакет MTA: " + string.Join(", ", missing));
    }
}
