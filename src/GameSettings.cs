/*
 * Reads and writes the client's coreconfig.xml, limited to a fixed set of editable keys under the
 * mainconfig/settings element. Load parses the file with DTDs prohibited and rejects any root
 * other than mainconfig. Read returns only the editable keys the file has. Save validates the
 * changes, writes them through a temporary file and returns the path of a backup copy. Import
 * compares two folders, checks that the source has a parsable config, and then makes two Preserve
 * calls.
 */
using System.IO;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace Prinelix;

public static class GameSettings
{
    /// <summary>
    /// Keys Read returns; Validate's switch also rejects any key outside this list.
    /// </summary>
    private static readonly HashSet<string> Editable =
        ["nick", "display_windowed", "display_fullscreen_style", "display_resolution", "anisotropic", "fov"];

    private static XDocument Load(string path)
    {
        // The 8,388,608-character cap bounds memory use, and the null resolver stops external
        // entities from being fetched.
        XmlReaderSettings settings = new()
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null,
            MaxCharactersInDocument = 8_388_608
        };
        using XmlReader reader = XmlReader.Create(path, settings);
        XDocument document = XDocument.Load(reader, LoadOptions.PreserveWhitespace);
        // Throws on a wrong or missing root, so neither Read nor Save works on unknown XML.
        return document.Root?.Name == "mainconfig"
            ? document
            : throw new InvalidDataException("Неизвестный формат coreconfig.xml. Исходный файл сохранён.");
    }

    public static Dictionary<string, string> Read(string client)
    {
        string? core = ClientConfiguration.CoreFile(client);
        XElement? settings = core == null ? null : Load(core).Root?.Element("settings");
        // If no core file exists, settings is null, the filter drops every key and the result is
        // an empty dictionary.
        return Editable.Where(k => settings?.Element(k) != null).ToDictionary(k => k, k => settings!.Element(k)!.Value);
    }

    /// <summary>
    /// An empty dictionary passes; the first bad pair throws.
    /// </summary>
    public static void Validate(IReadOnlyDictionary<string, string> changes)
    {
        foreach (var (key, value) in changes)
        {
            bool valid = key switch
            {
                "nick" => value.Length is >= 1 and <= 22 && value.All(c => c is >= '!' and <= '~'),
                "display_windowed" => value is "0" or "1",
                "display_fullscreen_style" => value is "0" or "1" or "2" or "3",
                "anisotropic" => value is "0" or "1" or "2" or "3" or "4",
                "fov" => value is "70" or "75" or "80" or "85" or "90",
                "display_resolution" => Regex.IsMatch(value, @"^[1-9][0-9]{2,3}x[1-9][0-9]{2,3}x(?:16|32)(?:x[0-9]{1,2})?$"),
                _ => false
            };
            if (!valid) throw new InvalidDataException(key == "nick"
                ? "Ник: от 1 до 22 латинских букв, цифр или знаков, без пробелов."
                : "Недопустимое значение настройки: " + key);
        }
    }

    public static string? Save(string client, IReadOnlyDictionary<string, string> changes)
    {
        Engine.NotRunning();
        Validate(changes);
        // Validation runs first, so an empty change set returns null without touching any file.
        if (changes.Count == 0) return null;
        string? core = ClientConfiguration.CoreFile(client);
        string destination = Data.Within(client, "MTA/config/coreconfig.xml");
        XDocument document = core == null
            ? new XDocument(new XElement("mainconfig"))
            : Load(core);
        XElement settings = document.Root!.Element("settings") ?? new XElement("settings");
        if (document.Root.Element("settings") is null) document.Root.Add(settings);
        foreach (var (key, value) in changes)
            if (settings.Element(key) is XElement e) e.Value = value; else settings.Add(new XElement(key, value));

        string? backup = null;
        if (core != null)
        {
            backup = Data.Within(client, "settings-backups/" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N")[..8] + "/coreconfig.xml");
            Directory.CreateDirectory(Path.GetDirectoryName(backup)!);
            // Passing false means the copy throws instead of overwriting an existing file; the
            // timestamp and the 8-character GUID prefix make the folder name unique.
            File.Copy(core, backup, false);
        }
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        string temp = destination + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            // CreateNew fails if the temp name already exists. UTF-8 is written without a
            // byte-order mark.
            using (FileStream stream = new(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            using (XmlWriter writer = XmlWriter.Create(stream, new XmlWriterSettings { Encoding = new System.Text.UTF8Encoding(false), Indent = false }))
                document.Save(writer);
            // Repeated right before the replace, because the write may take time.
            Engine.NotRunning();
            File.Move(temp, destination, true);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
        return backup;
    }

    public static string Import(string source, string target)
    {
        Engine.NotRunning();
        // The paths are compared case-insensitively after dropping any trailing backslash.
        if (string.Equals(Path.GetFullPath(source).TrimEnd('\\'), Path.GetFullPath(target).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
            throw new IOException("Выберите прежнюю установку MTA, отличную от выбранного клиента PRINELIX.");
        string? core = ClientConfiguration.CoreFile(source);
        if (core == null) throw new IOException("В выбранной папке нет MTA/config/coreconfig.xml.");
        // The result is unused; the call makes Load parse the source file, so a bad root throws
        // before any Preserve call.
        Read(source);
        string backup = Path.Combine(target, "settings-backups", DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N")[..8]);
        // The target is preserved into the backup before the source is preserved onto the target.
        ClientConfiguration.Preserve(target, backup, true);
        ClientConfiguration.Preserve(source, target, true);
        return backup;
    }
}
