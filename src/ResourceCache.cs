/*
 * Brings a game client's resource cache into line with a signed file list, and separately keeps
 * auction vehicle pictures current. Resolve picks the cache root from the client's config and the
 * registry. Apply checks files on disk against the feed using stored receipts (size, write time,
 * hash), may unpack a baseline archive, then downloads the remaining files into a staging folder
 * and moves each into place. Receipts live under the home folder in a file named from the resource
 * directory, and are saved along the way so an interrupted run keeps what it finished. The auction
 * pass reuses the same receipts and staging, then rewrites an expiry index.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Prinelix;

public sealed record CacheLocation(string Root, bool Shared)
{
    public string Resources => Path.Combine(Root, "resources");
}

public sealed record CacheResult(int Files, int DownloadedFiles, bool UsedArchive);
/// <summary>
/// Record equality compares all three fields, so a stored stamp lets Missing skip hashing only when
/// the length, the last-write ticks and the expected hash all still match.
/// </summary>
public sealed record CacheStamp(long Size, long ModifiedTicks, string Sha256);

public sealed class ResourceCache(Transport transport, Func<string,CancellationToken,Task<Package>>? baselineLoader = null)
{
    public static Transport CreateTransport() => new(Data.Origin, Path.Combine(Data.Home,"cache-metadata"),"/cache/","cache-publisher.pem",false);

    /// <summary>
    /// Reads MTA/config/coreconfig.xml, or MTA/coreconfig.xml if that is absent. A missing file or
    /// element means shared. A shared path from the registry is used only if it exists and passes
    /// the write probe; otherwise installRoot/Cache is used.
    /// </summary>
    public static CacheLocation Resolve(string client, string installRoot)
    {
        var config=Path.Combine(client,"MTA","config","coreconfig.xml");
        bool useShared=true;
        if(!File.Exists(config)) config=Path.Combine(client,"MTA","coreconfig.xml");
        if(File.Exists(config))
        {
            var value=XDocument.Load(config).Descendants("share_file_cache").FirstOrDefault()?.Value.Trim();
            // A missing element gives null, which is not "0" or "false", so it selects shared. The
            // match is case-sensitive after trimming, so " False " also counts as shared.
            useShared=value is not ("0"or"false");
        }
        var local=Path.Combine(client,"mods","deathmatch");
        if(!useShared){PrepareRoot(local);return new CacheLocation(local,false);}
        var shared=RegistrySetup.FileCachePath();
        if(!string.IsNullOrWhiteSpace(shared)&&Directory.Exists(shared)&&Writable(shared)) return new CacheLocation(Path.GetFullPath(shared),true);
        var fallback=Path.Combine(installRoot,"Cache");PrepareRoot(fallback);return new CacheLocation(Path.GetFullPath(fallback),true);
    }

    /// <summary>
    /// Only I/O, access and security exceptions mean "not writable"; any other exception from the
    /// probe propagates to Resolve.
    /// </summary>
    static bool Writable(string root){try{PrepareRoot(root);return true;}catch(Exception e)when(e is IOException or UnauthorizedAccessException or System.Security.SecurityException){return false;}}
    static void PrepareRoot(string root)
    {
        foreach(var segment in new[]{"resources","priv"})
        {
            // Each probe gets a random name and is deleted right after it is written, so that
            // checking writability leaves only the created resources and priv directories behind.
            var probe=Data.Within(root,segment+"/.prinelix-write-probe-"+Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.GetDirectoryName(probe)!);File.WriteAllText(probe,"");File.Delete(probe);
        }
    }

    /// <summary>
    /// Non-auction feeds must list at least one file and a baseline name of the form
    /// resources-base-&lt;64 hex&gt;.json. Auction feeds may be empty. Either kind must have fewer
    /// than 100000 entries.
    /// </summary>
    public static void Validate(ResourceFeed feed, bool auction=false)
    {
        if(!Data.GoodHash(feed.ContentId)||feed.Files==null||feed.Files.Count>=100000||!auction&&feed.Files.Count==0)
            throw new InvalidDataException("Некорректный список ресурсов");
        if(!auction&&(feed.BaselineName==null||!Regex.IsMatch(feed.BaselineName,@"^resources-base-[0-9a-f]{64}\.json$")))
            throw new InvalidDataException("Нет проверенного архива ресурсов");
        var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach(var entry in feed.Files)
        {
            Data.Within(Path.GetTempPath(),entry.Path);
            // Paths must be unique ignoring case and contain a slash. No segment may start with a
            // dot, so a feed path cannot reach the .prinelix-preload staging or probe files.
            if(!seen.Add(entry.Path)||!Data.GoodHash(entry.Sha256)||entry.Size<0||!entry.Path.Contains('/')||entry.Path.Split('/').Any(s=>s.StartsWith('.')))
                throw new InvalidDataException("Некорректный путь ресурса");
            if(auction)
            {
                var imageGood=Regex.IsMatch(entry.Path,@"^auction/assets/lot_images/vehicle_[0-9]+\.jpg$")&&entry.Url=="/cache/auction/"+entry.Sha256+".jpg";
                // Auction pictures must be between 1 byte and 10 MiB (10485760) inclusive.
                if(imageGood&&(entry.Size<=0||entry.Size>10485760))imageGood=false;
                if(!imageGood)throw new InvalidDataException("Некорректная картинка аукциона");
            }
            else if(entry.Url!="/cache/files/"+string.Join('/',entry.Path.Split('/').Select(Uri.EscapeDataString)))
                throw new InvalidDataException("Некорректный адрес ресурса");
        }
    }

    /// <summary>
    /// The full path is upper-cased before hashing, so "C:\Cache\resources" and
    /// "c:\cache\RESOURCES" map to the same receipt file.
    /// </summary>
    static string ReceiptPath(string resourceRoot)
        => Path.Combine(Data.Home,"cache-receipts",
            Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(Path.GetFullPath(resourceRoot).ToUpperInvariant()))) + ".json");

    // The receipt store is keyed by the resolved resource directory. Preselecting a
    // different shared cache must not orphan the receipts of the previous one.
    internal static void PreserveReceipts(string previousResources, string currentResources)
    {
        try
        {
            var old = ReceiptPath(previousResources);
            var current = ReceiptPath(currentResources);
            // Existing receipts at the new location are never overwritten. Failures are swallowed
            // because a missing receipt file only makes the next check rehash every file.
            if (File.Exists(old) && !File.Exists(current)) File.Copy(old, current, false);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Any read failure yields an empty dictionary, which makes Missing hash every present file.
    /// The result is copied into a case-insensitive dictionary to match Validate's path uniqueness
    /// rule.
    /// </summary>
    static Dictionary<string,CacheStamp> Receipts(string root)
    {
        try
        {
            return new(Data.Read<Dictionary<string,CacheStamp>>(ReceiptPath(root)),StringComparer.OrdinalIgnoreCase);
        }
        catch { return new(StringComparer.OrdinalIgnoreCase); }
    }

    /// <summary>
    /// A file that is absent or has the wrong length is listed without hashing. Receipts are
    /// updated in place for files that hash correctly but are not saved here; callers save them.
    /// </summary>
    static async Task<List<FileEntry>> Missing(string root, IReadOnlyList<FileEntry> files, Dictionary<string,CacheStamp> receipts, IProgress<TransferProgress> progress, CancellationToken ct, bool forceHash)
    {
        var missing=new List<FileEntry>();
        for(var i=0;i<files.Count;i++)
        {
            ct.ThrowIfCancellationRequested();var f=files[i];var p=Data.Within(root,f.Path);
            // Progress is reported on files 0, 20, 40 and so on, to keep reports infrequent on
            // large feeds.
            var info=new FileInfo(p);if(i%20==0)progress.Report(new("Проверяем: ресурсы сервера",i,files.Count,0));
            if(!info.Exists||info.Length!=f.Size){missing.Add(f);continue;}
            if(!forceHash&&receipts.TryGetValue(f.Path,out var receipt)&&receipt == new CacheStamp(info.Length,info.LastWriteTimeUtc.Ticks,f.Sha256))continue;
            if(await Data.Hash(p,ct)!=f.Sha256)missing.Add(f);
            else receipts[f.Path]=new CacheStamp(info.Length,info.LastWriteTimeUtc.Ticks,f.Sha256);
        }
        return missing;
    }

    /// <summary>
    /// Stamps the file's current length and write time with the feed's expected hash, without
    /// hashing the file again.
    /// </summary>
    static void Mark(string root, FileEntry f, Dictionary<string,CacheStamp> receipts)
    {
        var info=new FileInfo(Data.Within(root,f.Path));receipts[f.Path]=new CacheStamp(info.Length,info.LastWriteTimeUtc.Ticks,f.Sha256);
    }

    /// <summary>
    /// Fetches and validates the signed resources.json, then runs Apply. Engine.NotRunning is
    /// called before anything is fetched.
    /// </summary>
    public async Task<CacheResult> Ensure(CacheLocation location, IProgress<TransferProgress> progress, CancellationToken ct, bool forceHash=false)
    {
        Engine.NotRunning();
        var feed=await transport.Signed<ResourceFeed>("resources.json",ct,true);Validate(feed);
        return await Apply(location,feed,progress,ct,forceHash);
    }

    // Executes an already transport-verified feed.
    internal async Task<CacheResult> Apply(CacheLocation location, ResourceFeed feed, IProgress<TransferProgress> progress, CancellationToken ct, bool forceHash=false)
    {
        // Validation is repeated because internal callers can pass a feed directly.
        Validate(feed);
        Directory.CreateDirectory(location.Resources);
        var receipts=Receipts(location.Resources);
        var missing=await Missing(location.Resources,feed.Files,receipts,progress,ct,forceHash);
        bool archiveUsed=false;int downloaded=0;string? completedArchive=null;
        // The archive is considered only when over 80% of files are missing. For example, 801 of
        // 1000 passes, and 800 does not.
        if(missing.Count>feed.Files.Count*.8)
        {
            var baselineFeed=await(baselineLoader?.Invoke(feed.BaselineName!,ct)??transport.Signed<Package>(feed.BaselineName!,ct,true));
            // The baseline's files go through the same non-auction rules by wrapping them in a
            // feed that carries the current baseline name.
            Data.Validate(baselineFeed);Validate(new ResourceFeed(baselineFeed.ContentId,"",feed.BaselineName,baselineFeed.Files));
            if(baselineFeed.Archive.Url!="/cache/archives/resources-"+baselineFeed.ContentId+".zip")throw new InvalidDataException("Некорректный архив кэша");
            // The archive is used only if it is smaller than the missing files combined. For
            // example, 300 MB missing against a 250 MB archive uses the archive.
            if(missing.Sum(f=>f.Size)>baselineFeed.Archive.Size)
            {
                // The cache root needs the unpacked total plus 256 MiB; the home folder needs the
                // archive size plus 256 MiB.
                Engine.FreeSpace(location.Root,baselineFeed.TotalSize+256L*1024*1024);Engine.FreeSpace(Data.Home,baselineFeed.Archive.Size+256L*1024*1024);
                var zip=Path.Combine(Data.Home,"downloads",baselineFeed.Archive.Sha256+".zip");
                await transport.Download(baselineFeed.Archive,zip,progress,"Скачиваем кэш сервера",ct);
                // The staging directory is taken as the parent of a placeholder path, so each
                // baseline content id unpacks into its own folder under the root.
                var stage=Path.GetDirectoryName(Data.Within(location.Root,".prinelix-preload/base-"+baselineFeed.ContentId+"/.directory"))!;Directory.CreateDirectory(stage);
                // The running check is repeated after the long extraction, before any file in
                // resources is overwritten.
                await Engine.Extract(zip,stage,baselineFeed,progress,ct);ct.ThrowIfCancellationRequested();Engine.NotRunning();
                foreach(var f in baselineFeed.Files)
                {
                    ct.ThrowIfCancellationRequested();var target=Data.Within(location.Resources,f.Path);
                    // Every baseline file is moved over its target and stamped, including files
                    // the current feed no longer lists.
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);File.Move(Data.Within(stage,f.Path),target,true);Mark(location.Resources,f,receipts);
                }
                Data.Save(ReceiptPath(location.Resources),receipts);
                // Rescanning without forceHash accepts the newly stamped files through their
                // receipts, so only files that differ from the baseline remain missing. The zip is
                // deleted only after all later downloads succeed.
                archiveUsed=true;completedArchive=zip;missing=await Missing(location.Resources,feed.Files,receipts,progress,ct,false);
            }
        }
        // Everything the archive did not settle is individual files; make sure those
        // still fit, and refuse before any of them is downloaded.
        Engine.FreeSpace(location.Root,missing.Sum(f=>f.Size)+128L*1024*1024);
        foreach(var f in missing)
        {
            // Each file is staged under its hash inside the same root as its target before being
            // moved over it.
            ct.ThrowIfCancellationRequested();var stage=Data.Within(location.Root,".prinelix-preload/files/"+f.Sha256);
            await transport.Download(new ArchiveEntry(f.Url,f.Size,f.Sha256),stage,progress,"Обновляем ресурс: "+f.Path,ct);Engine.NotRunning();
            var path=Data.Within(location.Resources,f.Path);Directory.CreateDirectory(Path.GetDirectoryName(path)!);File.Move(stage,path,true);Mark(location.Resources,f,receipts);downloaded++;
            // Receipts are saved every 25 downloads, so an interrupted run loses at most 24 marks.
            if(downloaded%25==0)Data.Save(ReceiptPath(location.Resources),receipts);
        }
        Data.Save(ReceiptPath(location.Resources),receipts);
        if(completedArchive!=null)File.Delete(completedArchive);
        return new CacheResult(feed.Files.Count,downloaded,archiveUsed);
    }

    public async Task<int> Auction(CacheLocation location, CancellationToken ct, IProgress<TransferProgress>? progress=null)
    {
        var feed=await transport.Signed<ResourceFeed>("auction.json",ct,true);Validate(feed,true);
        return await ApplyAuction(location,feed,ct,progress);
    }

    // The pause between two auction passes while the game is running.
    static readonly TimeSpan AuctionInterval=TimeSpan.FromMinutes(1);

    /// <summary>
    /// Keeps the auction pictures fresh while the game runs: one pass, a status line, and then
    /// either the end (no game process left) or a pause before the next pass.
    /// </summary>
    public async Task WatchAuction(CacheLocation location, Action<string> status, CancellationToken token)
    {
        // The first pass always runs. The loop stops after a pass that finds no game process;
        // cancelling during the delay throws instead of returning.
        while(true)
        {
            var count=await Auction(location,token);
            status($"Картинки аукциона обновлены. Загружено: {count}.");
            if(!IsGameRunning())return;
            await Task.Delay(AuctionInterval,token);
        }
    }

    /// <summary>
    /// Unlike Apply, there is no free-space or running check, and no archive path; pictures are
    /// always fetched one by one.
    /// </summary>
    internal async Task<int> ApplyAuction(CacheLocation location, ResourceFeed feed, CancellationToken ct, IProgress<TransferProgress>? progress=null)
    {
        Validate(feed,true);
        var receipts=Receipts(location.Resources);var downloaded=0;
        var silent=new Progress<TransferProgress>(_=>{});
        var missing=await Missing(location.Resources,feed.Files,receipts,progress??silent,ct,false);
        long completed=0,total=missing.Sum(f=>f.Size);
        foreach(var f in missing)
        {
            var stage=Data.Within(location.Root,".prinelix-preload/auction/"+f.Sha256);
            // The offset is copied per file so the progress callback keeps that file's starting
            // point. With files of 100 and 200 bytes, 50 received bytes of the second report 150
            // of 300.
            var offset=completed;
            var phase=progress==null?silent:new Progress<TransferProgress>(p=>progress.Report(new("Картинки аукциона",offset+p.Received,total,p.BytesPerSecond)));
            await transport.Download(new ArchiveEntry(f.Url,f.Size,f.Sha256),stage,phase,"Картинки аукциона",ct);
            var path=Data.Within(location.Resources,f.Path);Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            try{File.Move(stage,path,true);Mark(location.Resources,f,receipts);downloaded++;}
            catch(IOException) when(File.Exists(path)){}
            completed+=f.Size;
            progress?.Report(new("Картинки аукциона",completed,total,0));
        }
        Data.Save(ReceiptPath(location.Resources),receipts);
        // The expiry index is rewritten only when no game process is found.
        if(!IsGameRunning())UpdateImageIndex(location.Resources,feed.Files);
        return downloaded;
    }

    static bool IsGameRunning()
    {
        // True if any process with one of the three names exists; the process handles are disposed
        // in every case.
        return new[]{"gta_sa","proxy_sa","Multi Theft Auto"}.Any(name=>
        {
            var ps=Process.GetProcessesByName(name);
            try{return ps.Length>0;}finally{foreach(var p in ps)p.Dispose();}
        });
    }

    static void UpdateImageIndex(string root, IEnumerable<FileEntry> files)
    {
        var cachePath=Data.Within(root,"auction/imagesCache.json");
        var entries=new Dictionary<string,long>();
        if(File.Exists(cachePath))
        {
            try
            {
                using var doc=JsonDocument.Parse(File.ReadAllText(cachePath));
                // Accepts either an object or an array whose first element is an object. Only
                // vehicle picture keys with integer values survive, and unparsable JSON starts an
                // empty index.
                var element=doc.RootElement;if(element.ValueKind==JsonValueKind.Array&&element.GetArrayLength()>0)element=element[0];
                if(element.ValueKind==JsonValueKind.Object)
                    foreach(var p in element.EnumerateObject())
                        if(Regex.IsMatch(p.Name,@"^assets/lot_images/vehicle_[0-9]+\.jpg$")&&p.Value.TryGetInt64(out var expiry))
                            entries[p.Name]=expiry;
            }
            catch(JsonException){}
        }
        // Expiry is now plus seven days (604800 seconds) in Unix seconds.
        var expires=DateTimeOffset.UtcNow.ToUnixTimeSeconds()+7*24*3600;
        const string prefix="auction/";
        foreach(var f in files)
        {
            // Only pictures present on disk are indexed. The "auction/" prefix is dropped, so
            // auction/assets/lot_images/vehicle_5.jpg becomes assets/lot_images/vehicle_5.jpg.
            if(File.Exists(Data.Within(root,f.Path)))entries[f.Path[prefix.Length..]]=expires;
        }
        Data.Save(cachePath,entries);
    }
}
