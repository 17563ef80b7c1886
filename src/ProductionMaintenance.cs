/*
 * Replaces locally cached signed release manifests that carry a "notes" key with embedded signed
 * manifests for the identical release that have no notes key, and deletes two legacy diagnostics
 * files. Run loads the embedded publisher key and maintenance manifests, and RunAt reduces them to
 * verified, note-free documents. That list goes to three rewriters in turn: launcher update
 * metadata (plus a matching pending update), the tunnel download cache, and the tunnel install
 * receipt. Each rewriter builds before/after file contents and hands them to Commit, which writes
 * only if every file still holds its before bytes and restores written files when a write fails.
 * An exception escaping Commit skips the remaining steps.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Security;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Prinelix;

public static class ProductionMaintenance
{
    /// <summary>
    /// Upper bound in bytes for manifests, pending update files and diagnostics files, enforced
    /// both on disk reads and inside Parse.
    /// </summary>
    private const int ManifestLimit = 64 * 1024;
    /// <summary>
    /// Larger bound for the install receipt, whose manifest and signature are base64 inside JSON;
    /// Commit also uses it for every re-read.
    /// </summary>
    private const int ReceiptLimit = 128 * 1024;
    /// <summary>
    /// Parse accepts a manifest only when its url is exactly one of these two strings, and
    /// Replacement then requires the one that fits the file being rewritten.
    /// </summary>
    private const string LauncherUrl = "/launcher/PRINELIX-Launcher.exe";
    private const string TunnelUrl = "/launcher/PRINELIX-Tunnel.exe";
    /// <summary>
    /// Every accepted manifest must contain all four keys, with "notes" as the only allowed fifth
    /// key.
    /// </summary>
    private static readonly string[] Fields = ["version", "url", "size", "sha256"];
    internal sealed record SignedRelease(byte[] Manifest, byte[] Signature);
    /// <summary>
    /// Record value equality over all four members is how two manifests are judged to describe the
    /// same release.
    /// </summary>
    private sealed record Identity(string Version, string Url, long Size, string Sha256);
    /// <summary>
    /// HasNotes is true even when notes is JSON null, in which case Notes is null.
    /// </summary>
    private sealed record Document(SignedRelease Signed, Identity Identity, bool HasNotes, string? Notes);
    /// <summary>
    /// Before is the exact content expected on disk, After the content to write.
    /// </summary>
    private sealed record Change(string Path, byte[] Before, byte[] After);

    /// <summary>
    /// Work runs on a thread-pool task; the listed exception types end the run silently, while any
    /// other exception faults the returned task.
    /// </summary>
    public static Task Run() => Task.Run(() =>
    {
        try
        {
            Assembly assembly = typeof(ProductionMaintenance).Assembly;
            // Keys are normalised to forward slashes so lookups work whichever separator the names
            // use, while the value keeps the real resource name; two names colliding after
            // normalisation make ToDictionary throw ArgumentException, which is swallowed below.
            var resources = assembly.GetManifestResourceNames().ToDictionary(
                n => n.Replace('\\', '/'), n => n, StringComparer.Ordinal);
            byte[] Asset(string name)
            {
                // A missing resource throws FileNotFoundException, an IOException, so the whole
                // run stops before any file is touched.
                if (!resources.TryGetValue("Assets/" + name, out string? resource))
                    throw new FileNotFoundException();
                using Stream stream = assembly.GetManifestResourceStream(resource) ?? throw new FileNotFoundException();
                using MemoryStream copy = new();
                stream.CopyTo(copy);
                return copy.ToArray();
            }
            using ECDsa key = ECDsa.Create();
            key.ImportFromPem(Encoding.UTF8.GetString(Asset("publisher.pem")));
            bool Verify(byte[] bytes, byte[] signature) => key.VerifyData(bytes, signature, HashAlgorithmName.SHA256);
            // For example "Assets/maintenance/update-1.4.0.json" matches but
            // "Assets/maintenance/update-1.4.json" does not; each match needs a sibling ".sig"
            // resource or Asset throws and nothing runs.
            var releases = resources.Keys
                .Where(n => Regex.IsMatch(n, @"^Assets/maintenance/(?:update(?:-[0-9]+\.[0-9]+\.[0-9]+)?|external-tunnel)\.json$"))
                .Select(n => n["Assets/".Length..])
                .Select(n => new SignedRelease(Asset(n), Asset(n + ".sig")))
                .ToList();
            RunAt(Data.Home, ExternalTunnel.Root, releases, Verify);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        catch (SecurityException) { }
        catch (JsonException) { }
        catch (CryptographicException) { }
        catch (ArgumentException) { }
    });

    /// <summary>
    /// The optional write callback replaces WriteAtomic for forward writes only; rollback in Commit
    /// always uses WriteAtomic.
    /// </summary>
    internal static void RunAt(
        string launcherRoot,
        string tunnelRoot,
        IEnumerable<SignedRelease> replacements,
        Func<byte[], byte[], bool> verify,
        Action<string, byte[]>? write = null)
    {
        // A manifest with "notes": null still counts as having notes, so it is dropped here.
        List<Document> clean = replacements
            .Select(r => ReadSigned(r, verify))
            .Where(d => d is not null && !d.HasNotes)
            .Select(d => d!)
            .ToList();
        RewriteLauncher(launcherRoot, clean, verify, write);
        RewriteCache(tunnelRoot, @"download-metadata/external-tunnel.json",
            TunnelUrl, clean, verify, write);
        RewriteReceipt(tunnelRoot, clean, verify, write);
        RemoveOldDiagnostics(launcherRoot);
    }

    private static Document? ReadSigned(SignedRelease source, Func<byte[], byte[], bool> verify)
    {
        // The signature must be exactly 64 bytes; any other length is rejected without calling
        // verify.
        if (source.Manifest.Length is <= 0 or > ManifestLimit ||
            source.Signature.Length != 64)
            return null;
        try
        {
            if (!verify(source.Manifest, source.Signature)) return null;
        }
        catch (CryptographicException) { return null; }
        catch (SecurityException) { return null; }
        return Parse(source.Manifest) is { } parsed
            ? new Document(source, parsed.Identity, parsed.HasNotes, parsed.Notes)
            : null;
    }

    private static (Identity Identity, bool HasNotes, string? Notes)? Parse(byte[] bytes)
    {
        // Repeated here because Parse is also called on the unsigned pending.json, which bypasses
        // ReadSigned.
        if (bytes.Length is <= 0 or > ManifestLimit) return null;
        try
        {
            using JsonDocument document = JsonDocument.Parse(bytes);
            if (document.RootElement.ValueKind != JsonValueKind.Object) return null;
            JsonProperty[] properties = document.RootElement.EnumerateObject().ToArray();
            // JsonDocument keeps duplicate property names, so the Distinct count rejects an object
            // with two "url" keys; five properties where the fifth is, say, "channel" also fail.
            if (properties.Length is < 4 or > 5 ||
                properties.Select(p => p.Name).Distinct(StringComparer.Ordinal).Count() != properties.Length ||
                properties.Any(p => !Fields.Contains(p.Name) && p.Name != "notes"))
                return null;
            JsonElement node = document.RootElement;
            // With 4 or 5 distinct allowed names, this rejects a 4-property object that has
            // "notes" in place of a required key.
            if (!Fields.All(n => node.TryGetProperty(n, out _)))
                return null;
            // GetString throws InvalidOperationException on a value that is neither string nor
            // null, which the catch below turns into a rejection.
            string? version = node.GetProperty("version").GetString();
            string? url = node.GetProperty("url").GetString();
            string? sha256 = node.GetProperty("sha256").GetString();
            // The regex needs three digit groups, and TryParse also rejects groups too large for
            // int, such as "1.2.99999999999"; && binds tighter than ||, so the url test fails only
            // when url matches neither constant, and size must fall in 1..524,288,000 bytes.
            if (version is null || !Regex.IsMatch(version, @"^[0-9]+\.[0-9]+\.[0-9]+$") ||
                !Version.TryParse(version, out _) ||
                url != LauncherUrl &&
                url != TunnelUrl ||
                !node.GetProperty("size").TryGetInt64(out long size) ||
                size is <= 0 or > (500L * 1024L * 1024L) ||
                !Data.GoodHash(sha256))
                return null;
            bool hasNotes = node.TryGetProperty("notes", out JsonElement notes);
            // Notes may be a string or null; a number, array or object rejects the whole manifest.
            if (hasNotes && notes.ValueKind is not JsonValueKind.String and not JsonValueKind.Null)
                return null;
            return (new Identity(version, url!, size, sha256!), hasNotes,
                hasNotes && notes.ValueKind == JsonValueKind.String ? notes.GetString() : null);
        }
        catch (JsonException) { return null; }
        catch (InvalidOperationException) { return null; }
        catch (FormatException) { return null; }
    }

    private static byte[]? Read(string root, string relative, int limit) =>
        ReadFile(Data.Within(root, relative), limit);

    private static byte[]? ReadFile(string path, int limit)
    {
        if (!File.Exists(path)) return null;
        using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // Early rejection by reported length; the loop below still stops a file that grows after
        // this check.
        if (stream.Length > limit) return null;
        using MemoryStream copy = new((int)stream.Length);
        // The buffer never exceeds limit+1, so the 64-byte signature read uses a 65-byte buffer.
        byte[] bytes = new byte[Math.Min(4096, limit + 1)]; int bytesRead;
        // Total bytes requested never exceed limit+1: with limit 64 and 64 bytes copied, one more
        // byte is requested and, if present, the file is rejected.
        while ((bytesRead = stream.Read(bytes, 0,
            Math.Min(bytes.Length, limit + 1 - (int)copy.Length))) > 0)
        {
            if (copy.Length + bytesRead > limit) return null;
            copy.Write(bytes, 0, bytesRead);
        }
        return copy.ToArray();
    }

    /// <summary>
    /// Both files must exist and fit their limits, and the pair must verify and parse, or the
    /// cached file is left alone.
    /// </summary>
    private static Document? Cached(string root, string relative, Func<byte[], byte[], bool> verify)
    {
        byte[]? manifest = Read(root, relative, ManifestLimit);
        byte[]? signature = Read(root, relative + ".sig", 64);
        return manifest is null || signature is null ? null :
            ReadSigned(new SignedRelease(manifest, signature), verify);
    }

    /// <summary>
    /// The chosen clean document has the same version, url, size and sha256 as the cached one, so
    /// the swap only drops the notes key and changes the signature.
    /// </summary>
    private static Document? Replacement(
        Document current, string url, List<Document> clean) =>
        current.HasNotes && current.Identity.Url == url
            ? clean.FirstOrDefault(d => d.Identity == current.Identity) : null;

    private static Change PairChange(
        string root, string relative, byte[] before, byte[] after) =>
        new(Data.Within(root, relative), before, after);

    /// <summary>
    /// Manifest first, then signature; Commit writes in this list order.
    /// </summary>
    private static List<Change> Pair(string root, string relative, Document current, Document replacement) =>
        [
            PairChange(root, relative, current.Signed.Manifest, replacement.Signed.Manifest),
            PairChange(root, relative + ".sig", current.Signed.Signature, replacement.Signed.Signature)
        ];

    private static void RewriteLauncher(
        string root, List<Document> clean, Func<byte[], byte[], bool> verify, Action<string, byte[]>? write)
    {
        Document? current = Cached(root, "metadata/update.json", verify);
        if (current is null) return;
        Document? replacement = Replacement(current, LauncherUrl, clean);
        if (replacement is null) return;
        List<Change> changes = Pair(root, "metadata/update.json", current, replacement);
        string pending = Data.Within(root, "updates/pending.json");
        // The pending file is optional, but if present and unreadable, unparsable, for another
        // release or with different notes, nothing is written, not even metadata.
        if (File.Exists(pending))
        {
            byte[]? before = Read(root, "updates/pending.json", ManifestLimit);
            if (before is null) return;
            var parsed = Parse(before);
            // Pending is not signature-checked; it only has to match the verified cached manifest,
            // and a pending copy without notes passes on identity alone.
            if (parsed is not { } value || value.Identity != current.Identity ||
                value.HasNotes && value.Notes != current.Notes) return;
            // Inserted first so pending is written before the metadata pair; it receives the
            // manifest bytes only, with no signature file.
            changes.Insert(0, new Change(pending, before, replacement.Signed.Manifest));
        }
        Commit(changes, write);
    }

    private static void RewriteCache(
        string root, string relative, string url, List<Document> clean,
        Func<byte[], byte[], bool> verify, Action<string, byte[]>? write)
    {
        Document? current = Cached(root, relative, verify);
        if (current is null) return;
        Document? replacement = Replacement(current, url, clean);
        if (replacement is not null) Commit(Pair(root, relative, current, replacement), write);
    }

    /// <summary>
    /// The receipt must be an object with exactly the properties "manifest" and "signature", each a
    /// base64 string of the signed bytes.
    /// </summary>
    private static void RewriteReceipt(
        string root, List<Document> clean, Func<byte[], byte[], bool> verify, Action<string, byte[]>? write)
    {
        byte[]? before = Read(root, "installed.json", ReceiptLimit);
        if (before is null) return;
        try
        {
            using JsonDocument document = JsonDocument.Parse(before);
            if (document.RootElement.ValueKind != JsonValueKind.Object) return;
            string[] names = document.RootElement.EnumerateObject().Select(p => p.Name).ToArray();
            // The count of 2 plus set equality rejects both extra keys and duplicated ones.
            if (names.Length != 2 || !names.ToHashSet(StringComparer.Ordinal)
                .SetEquals(["manifest", "signature"])) return;
            // Invalid base64 throws FormatException and a non-string throws
            // InvalidOperationException; both are caught below and leave the receipt unchanged.
            byte[] manifest = document.RootElement.GetProperty("manifest").GetBytesFromBase64();
            byte[] signature = document.RootElement.GetProperty("signature").GetBytesFromBase64();
            Document? current = ReadSigned(new SignedRelease(manifest, signature), verify);
            if (current is null) return;
            Document? replacement = Replacement(current, TunnelUrl, clean);
            if (replacement is null) return;
            // The new receipt bytes come entirely from the serializer with Data.Json options, not
            // from editing the old text.
            byte[] after = JsonSerializer.SerializeToUtf8Bytes(
                new TunnelInstallation(replacement.Signed.Manifest, replacement.Signed.Signature), Data.Json);
            Commit(
            [
                PairChange(root, "installed.json", before, after)
            ], write);
        }
        catch (JsonException) { }
        catch (FormatException) { }
        catch (InvalidOperationException) { }
    }

    /// <summary>
    /// Re-reads use ReceiptLimit, so a file over 128 KiB counts as changed and aborts the commit;
    /// after a failed write the original exception is rethrown once rollback finishes.
    /// </summary>
    private static void Commit(List<Change> changes, Action<string, byte[]>? write)
    {
        // Cross-process repair could change either file between the two preflight reads
        // and the first blind write. Re-check every before state after all replacements
        // have been prepared, then restore any written file that no longer holds its before state.
        if (changes.Any(c => ReadFile(c.Path, ReceiptLimit) is not { } value ||
            !value.SequenceEqual(c.Before))) return;
        List<Change> written = [];
        try
        {
            foreach (Change change in changes)
            {
                // Recorded before writing so a write that throws partway is itself checked during
                // rollback.
                written.Add(change);
                (write ?? WriteAtomic)(change.Path, change.After);
            }
        }
        catch
        {
            // Rolls back in reverse order, restoring only files whose content differs or cannot be
            // read; restore errors are ignored so the remaining files are still attempted.
            foreach (Change change in written.AsEnumerable().Reverse())
            {
                try
                {
                    if (ReadFile(change.Path, ReceiptLimit) is not { } current ||
                        !current.SequenceEqual(change.Before)) WriteAtomic(change.Path, change.Before);
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
                catch (SecurityException) { }
            }
            // The rethrow leaves the rewriter, so later steps in RunAt, such as diagnostics
            // cleanup, do not run.
            throw;
        }
    }

    internal static void WriteAtomic(string path, byte[] bytes)
    {
        // The temporary file sits beside the target so the final move stays within one directory.
        string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            // CreateNew fails rather than overwriting if a file with that name already exists.
            using (FileStream stream = new(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(bytes);
                // Flush(true) pushes the bytes to disk before the rename makes them visible.
                stream.Flush(true);
            }
            // Overwrite replaces the target in one step; the finally block deletes the temporary
            // file only when the move did not happen.
            File.Move(temporary, path, true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    private static void RemoveOldDiagnostics(string root)
    {
        string[] names = ["startup-probe.json", "tunnel-transport.json"];
        foreach (string name in names)
        {
            // Each file has its own try, so a failure on the first still lets the second be
            // checked.
            try
            {
                string relative = "diagnostics/" + name;
                byte[]? bytes = Read(root, relative, ManifestLimit);
                if (bytes is null) continue;
                using JsonDocument document = JsonDocument.Parse(bytes);
                if (document.RootElement.ValueKind != JsonValueKind.Object ||
                    !document.RootElement.TryGetProperty("revision", out JsonElement revision) ||
                    revision.ValueKind != JsonValueKind.String) continue;
                string value = revision.GetString()!;
                // Both files share one revision list; any other revision, including a later one,
                // leaves the file in place.
                if (value is not ("startup-presence-1" or "minimal-tunnel-1" or
                    "mta-services-1" or "wintun-disk-1" or "trojan-tcp-1")) continue;
                // New schemas carry no revision and are never touched by this lifecycle migration.
                if (name == "startup-probe.json" &&
                    (!document.RootElement.TryGetProperty("mode", out JsonElement mode) ||
                    mode.GetString() is not "normal" and not "idle" and not "without-startup-game-check")) continue;
                // As with mode above, a non-string protocol makes GetString throw
                // InvalidOperationException, which leaves the file untouched.
                if (name == "tunnel-transport.json" &&
                    (!document.RootElement.TryGetProperty("protocol", out JsonElement protocol) ||
                    protocol.GetString() != "trojan")) continue;
                File.Delete(Data.Within(root, relative));
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            catch (SecurityException) { }
            catch (JsonException) { }
            catch (InvalidOperationException) { }
        }
    }
}
