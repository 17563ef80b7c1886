using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Text.Json;
using Microsoft.Win32;

namespace Prinelix;

public sealed record FileEntry(string Path, long Size, string Sha256, string Url);
/// <summary>
/// Url and Sha256 are nullable, so a package may carry no archive address or no archive hash.
/// Title, when given, is shown beside the download progress.
/// </summary>
public sealed record ArchiveEntry(string? Url, long Size, string? Sha256, string? Title = null);
public sealed record Package(string ContentId, List<FileEntry> Files, ArchiveEntry Archive)
{
    /// <summary>
    /// Sums only the per-file sizes; Archive.Size is not included. An empty Files list gives 0, and
    /// a null Files list throws when this is read.
    /// </summary>
    public long TotalSize => Files.Sum(x => x.Size);
}
public sealed record ClientEntry(string Build, string ManifestUrl);
/// <summary>
/// NewsUrl and ServerUri may be null.
/// </summary>
public sealed record Catalog(List<ClientEntry> Clients, string? NewsUrl, string? ServerUri);
public sealed record NewsSection(string Title, List<string> Items);
public sealed record NewsImage(string Src, string Caption);
public sealed record NewsLink(string Label, string Url);
