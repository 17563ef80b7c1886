/*
 * Installs, verifies and starts a separate tunnel application in a per-user folder. InstallInto
 * fetches a signed release manifest through its own Transport, downloads the executable named by
 * its hash, and Commit verifies it and swaps it in. The receipt file written by Commit holds the
 * raw manifest and signature, and Open authenticates it again and re-verifies the executable
 * before each start.
 */
using System.IO;
using System.Diagnostics;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Prinelix;

/// <summary>
/// Holds the exact signed bytes, so the signature is checked against the same bytes later parsed as
/// the release.
/// </summary>
public sealed record TunnelInstallation(byte[] Manifest, byte[] Signature);

/// <summary>
/// Installs, verifies and opens the separate PRINELIX Tunnel application. Releases
/// are accepted only when they match a publisher-signed manifest.
/// </summary>
public static class ExternalTunnel
{
    public const string ManifestName = "external-tunnel.json";
    public const string DownloadUrl = "/launcher/PRINELIX-Tunnel.exe";
    public static string Root => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PRINELIX", "Tunnel");
    public static string Executable => Data.Within(Root, "PRINELIX Tunnel.exe");
    static string Receipt(string root) => Data.Within(root, "installed.json");
    /// <summary>
    /// Only checks that the executable exists; Open performs the signature and hash checks.
    /// </summary>
    public static bool Installed => File.Exists(Executable);
    public static void Validate(LauncherUpdate release)
    {
        if (release is null || release.Version is null || !Regex.IsMatch(release.Version, @"^\d+\.\d+\.\d+$") || !Version.TryParse(release.Version, out _)
            || release.Url != DownloadUrl || release.Size <= 0 || release.Size > 256L << 20 || !Data.GoodHash(release.Sha256))
            throw new InvalidDataException("Некорректный выпуск PRINELIX Tunnel.");
    }
    /// <summary>
    /// The manifest must be 1 to 65,535 bytes and the signature exactly 64 bytes, and the signature
    /// must verify before any JSON is parsed. By default the check uses the publisher key; a
    /// manifest that parses to null is rejected by Validate.
    /// </summary>
    internal static LauncherUpdate Authenticate(TunnelInstallation receipt, Func<byte[], byte[], bool>? verify = null)
    {
        var check = verify ?? ((bytes, signature) => Transport.VerifySignature(bytes, signature, "publisher.pem"));
        if (receipt.Manifest is not { Length: > 0 and < 65536 }
            || receipt.Signature is not { Length: 64 } || !check(receipt.Manifest, receipt.Signature))
            throw new InvalidDataException("Подпись PRINELIX Tunnel не прошла проверку.");
        var value = JsonSerializer.Deserialize<LauncherUpdate>(receipt.Manifest, Data.Json);
        Validate(value!);
        return value!;
    }
    internal static async Task VerifyBinary(string path, LauncherUpdate release, CancellationToken ct, bool checkProduct = true)
    {
        Validate(release);
        if (!File.Exists(path) || new FileInfo(path).Length != release.Size || await Data.Hash(path, ct) != release.Sha256)
            throw new InvalidDataException("Файл PRINELIX Tunnel повреждён. Установите приложение заново.");
        if (!checkProduct) return;
        var version = FileVersionInfo.GetVersionInfo(path);
        if (version.ProductName != "PRINELIX Tunnel"
            || !System.Version.TryParse(version.FileVersion, out var installed) || !System.Version.TryParse(release.Version, out var expected)
            || installed.Major != expected.Major || installed.Minor != expected.Minor || installed.Build != expected.Build)
            throw new InvalidDataException("Версия приложения PRINELIX Tunnel не совпала с подписанным выпуском.");
    }
    /// <summary>
    /// An UnauthorizedAccessException when opening a mutex is also treated as the tunnel still
    /// being busy.
    /// </summary>
    static void EnsureClosed()
    {
        // The tunnel application and its worker hold these mutexes while running.
        foreach (var name in new[] { "Local\\PRINELIX.Tunnel.App", "Local\\PRINELIX.Tunnel.Worker" })
        {
            try
            {
                if (System.Threading.Mutex.TryOpenExisting(name, out var busy)) { busy.Dispose(); throw new IOException("Закройте PRINELIX Tunnel и дождитесь завершения туннеля перед установкой или обновлением приложения."); }
            }
            catch (UnauthorizedAccessException) { throw new IOException("Туннель ещё занят. Закройте PRINELIX Tunnel и повторите установку через несколько секунд."); }
        }
    }
    public static Task Install(Transport transport, IProgress<TransferProgress> progress, CancellationToken ct)
        => InstallInto(transport, progress, ct, Root, requireClosed: true);
    /// <summary>
    /// When requireClosed is set, the running checks are made both before the download and again
    /// after it.
    /// </summary>
    internal static async Task InstallInto(Transport transport, IProgress<TransferProgress> progress, CancellationToken ct, string root, bool requireClosed)
    {
        if (requireClosed) { Engine.NotRunning(); EnsureClosed(); }
        var metadata = Data.Within(root, "download-metadata");
        using var dedicated = new Transport("http://203.0.113.20:8090", metadata, "/launcher/", "publisher.pem", false);
        var release = await dedicated.Signed<LauncherUpdate>(ManifestName, ct, true);
        Validate(release);
        // Reads back the manifest and its .sig that the signed fetch left in the metadata folder;
        // these become the receipt.
        var receipt = new TunnelInstallation(File.ReadAllBytes(Path.Combine(metadata, ManifestName)), File.ReadAllBytes(Path.Combine(metadata, ManifestName + ".sig")));
        // The saved manifest must match the release that was just fetched.
        if (Authenticate(receipt) != release)
            throw new InvalidDataException("Выпуск PRINELIX Tunnel изменился во время загрузки. Повторите установку.");
        Directory.CreateDirectory(root);
        // Naming the download by its hash keeps files from different releases apart.
        var downloaded = Data.Within(root, "download-" + release.Sha256 + ".exe");
        await transport.Download(new(release.Url, release.Size, release.Sha256), downloaded, progress, "Скачиваем отдельный PRINELIX Tunnel", ct);
        await VerifyBinary(downloaded, release, ct);
        if (requireClosed) { Engine.NotRunning(); EnsureClosed(); }
        ct.ThrowIfCancellationRequested();
        await Commit(downloaded, root, receipt, ct);
    }
    /// <summary>
    /// Authenticates the receipt and verifies the binary again, then replaces the executable and
    /// saves the receipt. The previous receipt bytes are kept for rollback. activated is set only
    /// after the swap, so a failure during the swap itself leaves nothing to undo.
    /// </summary>
    internal static async Task Commit(string downloaded, string root, TunnelInstallation receipt, CancellationToken ct, Func<byte[], byte[], bool>? verify = null, bool checkProduct = true)
    {
        var release = Authenticate(receipt, verify);
        await VerifyBinary(downloaded, release, ct, checkProduct);
        ct.ThrowIfCancellationRequested();
        var exe = Data.Within(root, "PRINELIX Tunnel.exe");
        var receiptPath = Receipt(root);
        var previousReceipt = File.Exists(receiptPath) ? File.ReadAllBytes(receiptPath) : null;
        var backup = exe + ".previous-" + Guid.NewGuid().ToString("N");
        var had = File.Exists(exe); var activated = false;
        try
        {
            if (had) File.Replace(downloaded, exe, backup, true);
            else File.Move(downloaded, exe);
            activated = true;
            Data.Save(receiptPath, receipt);
        }
        catch
        {
            if (activated)
            {
                // Moves the backup back over the new executable.
                if (had) File.Replace(backup, exe, null, true);
                else File.Delete(exe);
                if (previousReceipt is not null) File.WriteAllBytes(receiptPath, previousReceipt);
                else if (File.Exists(receiptPath)) File.Delete(receiptPath);
            }
            throw;
        }
        try { if (File.Exists(backup)) File.Delete(backup); } catch (IOException) { /* already replaced; cleanup is inconsequential */ }
    }
    public static async Task Open(CancellationToken ct)
    {
        // The open stream with FileShare.Read blocks writers until the method returns, so the
        // verified file is the one started.
        var release = Authenticate(Data.Read<TunnelInstallation>(Receipt(Root)));
        using var image = new FileStream(Executable, FileMode.Open, FileAccess.Read, FileShare.Read);
        await VerifyBinary(Executable, release, ct);
        ct.ThrowIfCancellationRequested();
        if (Process.Start(new ProcessStartInfo(Executable) { UseShellExecute = true, WorkingDirectory = Root }) is null)
            throw new IOException("Не удалось открыть PRINELIX Tunnel.");
    }
    /// <summary>
    /// Opens the tunnel folder in Explorer, and throws if the folder does not exist.
    /// </summary>
    public static void OpenFolder()
    {
        if (!Directory.Exists(Root)) throw new IOException("Сначала установите PRINELIX Tunnel.");
        Process.Start(new ProcessStartInfo("explorer.exe") { UseShellExecute = true, ArgumentList = { Root } });
    }
}
