/*
 * Fetches launcher manifests, files and news over HTTP from one origin. Signed verifies each
 * manifest against a detached ECDSA signature and the bundled publisher key, then caches both.
 * When the fetch fails, it falls back to the cached copy and then the bundled one. Download
 * streams a file to disk with resume, size and SHA-256 checks and up to three attempts. News and
 * NewsImage read unsigned content with bundled or cached fallbacks. Every request URL is built by
 * Address.
 */
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
namespace Prinelix;
public sealed class Transport:IDisposable{
readonly HttpClient client;readonly string origin,metadataRoot,manifestPrefix,publisherAsset;readonly bool bundledFallback;
/// <summary>
/// The PRINELIX_ORIGIN environment variable overrides the origin argument.
/// </summary>
public Transport(string origin=Data.Origin,string? metadataDirectory=null,string manifestPrefix="/launcher/",string publisherAsset="publisher.pem",bool bundledFallback=true){
 this.origin=origin;metadataRoot=metadataDirectory??Path.Combine(Data.Home,"metadata");this.manifestPrefix=manifestPrefix;this.publisherAsset=publisherAsset;this.bundledFallback=bundledFallback;
 // PRINELIX_ORIGIN, when set, points every transport at another server, such as the stand-in.
 if(Environment.GetEnvironmentVariable("PRINELIX_ORIGIN") is {Length:>0} setting)this.origin=setting;
 // HttpClient has no overall timeout: cancellation comes from the callers' tokens, and Small adds
 // its own 20 s limit. Each server gets at most two connections.
 client=new HttpClient(new SocketsHttpHandler{AutomaticDecompression=System.Net.DecompressionMethods.None,ConnectTimeout=TimeSpan.FromSeconds(20),MaxConnectionsPerServer=2}){Timeout=System.Threading.Timeout.InfiniteTimeSpan};client.DefaultRequestHeaders.UserAgent.ParseAdd(Data.UserAgent);}
/// <summary>
/// Requires a rooted path without "//", which would begin a new authority, and without backslashes.
/// It then checks that the resulting scheme and authority equal origin exactly, so origin must
/// already be in that form.
/// </summary>
public Uri Address(string relative){if(!relative.StartsWith('/')||relative.StartsWith("//")||relative.Contains('\\'))throw new InvalidDataException("Недопустимый URL пакета");var u=new Uri(origin+relative);if(u.GetLeftPart(UriPartial.Authority)!=origin)throw new InvalidDataException("Другой сервер загрузки");return u;}
/// <summary>
/// The PEM key is read from the asset on every call. VerifyData checks an ECDSA signature over the
/// SHA-256 of the raw bytes.
/// </summary>
public static bool VerifySignature(byte[] bytes,byte[] signature,string publisherAsset="publisher.pem"){using var ecdsa=ECDsa.Create();ecdsa.ImportFromPem(File.ReadAllText(Data.Asset(publisherAsset)));return ecdsa.VerifyData(bytes,signature,HashAlgorithmName.SHA256);}
/// <summary>
/// Applies a 20 s total limit linked to the caller's token. It reads in 16 KiB chunks and throws
/// once the body would pass the limit, without relying on Content-Length.
/// </summary>
async Task<byte[]> Small(string relative,int limit,CancellationToken ct){using var timeout=CancellationTokenSource.CreateLinkedTokenSource(ct);timeout.CancelAfter(TimeSpan.FromSeconds(20));using var response=await client.GetAsync(Address(relative),HttpCompletionOption.ResponseHeadersRead,timeout.Token);response.EnsureSuccessStatusCode();await using var stream=await response.Content.ReadAsStreamAsync(timeout.Token);using var memory=new MemoryStream();var buffer=new byte[16*1024];int count;while((count=await stream.ReadAsync(buffer,timeout.Token))>0){if(memory.Length+count>limit)throw new InvalidDataException("Слишком большой ответ");memory.Write(buffer,0,count);}return memory.ToArray();}
/// <summary>
/// The name pattern also keeps the cache path inside metadataRoot.
/// </summary>
public async Task<T> Signed<T>(string name,CancellationToken ct,bool refresh=true){if(!Regex.IsMatch(name,@"^[a-z0-9-]+\.json$"))throw new InvalidDataException();var cache=Path.Combine(metadataRoot,name);if(refresh)try{
 // The cache is written only after the signature and deserialization pass, with .sig first. Any
 // failure other than the caller's cancellation falls through to the local copies.
 var bytes=await Small(manifestPrefix+name,32*1024*1024,ct);var sig=await Small(manifestPrefix+name+".sig",256,ct);if(!VerifySignature(bytes,sig,publisherAsset))throw new CryptographicException("Подпись манифеста не совпала");var value=System.Text.Json.JsonSerializer.Deserialize<T>(bytes,Data.Json)??throw new InvalidDataException();if(value is Package p&&name.StartsWith("mta-"))Data.ValidateClient(p);Directory.CreateDirectory(Path.GetDirectoryName(cache)!);File.WriteAllBytes(cache+".sig",sig);File.WriteAllBytes(cache,bytes);return value;}catch(Exception) when(!ct.IsCancellationRequested){}
 // The cache is tried first, then the bundled asset when bundledFallback is set.
 var sources=new List<string>{cache};if(bundledFallback)try{sources.Add(Data.Asset(name));}catch(FileNotFoundException){}
 // Each copy needs both the file and its .sig and must verify. InvalidDataException moves on to
 // the next copy; other exceptions propagate.
 foreach(var path in sources)try{if(File.Exists(path)&&File.Exists(path+".sig")&&VerifySignature(File.ReadAllBytes(path),File.ReadAllBytes(path+".sig"),publisherAsset)){var value=Data.Read<T>(path);if(value is Package p&&name.StartsWith("mta-"))Data.ValidateClient(p);return value;}}catch(InvalidDataException){}
 throw new IOException("Нет проверенного манифеста. Проверьте соединение с сервером.");}
/// <summary>
/// The resume offset is read from the existing file at the start of every attempt. Retries wait 2 s
/// and then 4 s.
/// </summary>
public async Task Download(ArchiveEntry file,string destination,IProgress<TransferProgress>? progress,string title,CancellationToken ct){const int attempts=3;for(int attempt=1;;attempt++){long resume=File.Exists(destination)?new FileInfo(destination).Length:0;try{
 if(resume>file.Size)throw new InvalidDataException("Локальный файл больше опубликованного размера");
 using var hash=IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
 // Bytes already on disk are hashed first, so the final digest covers the whole file.
 if(resume>0&&resume<file.Size){using var part=new FileStream(destination,FileMode.Open,FileAccess.Read,FileShare.ReadWrite,1<<20);byte[]b=new byte[1<<20];int read;while((read=await part.ReadAsync(b,ct))>0)hash.AppendData(b.AsSpan(0,read));}
 // A file already at full size is only rehashed; no request is sent.
 if(resume==file.Size){if(await Data.Hash(destination,ct)!=file.Sha256)throw new InvalidDataException("Файл уже загружен, но не прошёл проверку");return;}
 // A plain 200 would be appended after the partial bytes, so a resumed request must get 206.
 using var request=new HttpRequestMessage(HttpMethod.Get,Address(file.Url));if(resume>0)request.Headers.Range=new RangeHeaderValue(resume,null);using var reply=await client.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,ct);if(resume>0&&reply.StatusCode!=System.Net.HttpStatusCode.PartialContent)throw new InvalidDataException("Сервер не подтвердил докачку");reply.EnsureSuccessStatusCode();
 Directory.CreateDirectory(Path.GetDirectoryName(destination)!);using var input=await reply.Content.ReadAsStreamAsync(ct);using var output=new FileStream(destination,resume>0?FileMode.Append:FileMode.Create,FileAccess.Write,FileShare.None,1<<20);
 var sw=System.Diagnostics.Stopwatch.StartNew();var lastReport=TimeSpan.Zero;var buffer=new byte[256*1024];long transferred=resume;int count;
 // Reports at most every 120 ms, plus once at completion. Speed includes resumed bytes, so a 50 MB
 // resume plus 10 MB in 2 s reports 30 MB/s.
 while((count=await input.ReadAsync(buffer,ct))>0){output.Write(buffer,0,count);hash.AppendData(buffer.AsSpan(0,count));transferred+=count;if(transferred>file.Size)throw new InvalidDataException("Сервер прислал больше данных, чем указано в подписанном списке");var now=sw.Elapsed;if(now-lastReport>TimeSpan.FromMilliseconds(120)||transferred==file.Size){lastReport=now;progress?.Report(new(title,file.Title,transferred,file.Size,transferred/Math.Max(now.TotalSeconds,.001)));}}
 if(transferred!=file.Size||Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant()!=file.Sha256)throw new InvalidDataException("Файл не прошёл проверку SHA-256");
 return;
 }catch(Exception exception) when(attempt<attempts && IsTransient(exception,ct)){progress?.Report(new(title,$"повтор {attempt+1} из {attempts}",resume,file.Size,0));await Task.Delay(TimeSpan.FromSeconds(attempt*2),ct);}
 }
 // Cancellation by the caller is never retried. An OperationCanceledException is retried only when
 // it carries no token; every other exception, hash mismatches included, is retried.
 static bool IsTransient(Exception exception,CancellationToken ct)=>!ct.IsCancellationRequested&&(exception is not OperationCanceledException canceled||canceled.CancellationToken==CancellationToken.None);}
/// <summary>
/// News is unsigned; any failure other than cancellation returns the bundled news.json.
/// </summary>
public async Task<List<NewsItem>> News(CancellationToken ct){try{return System.Text.Json.JsonSerializer.Deserialize<List<NewsItem>>(await Small("/launcher/news.json",2*1024*1024,ct),Data.Json)??new();}catch(Exception)when(!ct.IsCancellationRequested){return Data.Read<List<NewsItem>>(Data.Asset("news.json"));}}
/// <summary>
/// Only media/&lt;name&gt;.jpg, .jpeg or .png is accepted. The bundled asset is tried first, then
/// the cache, then the server; null means unavailable.
/// </summary>
public async Task<string?> NewsImage(string relative,CancellationToken ct){if(!Regex.IsMatch(relative,@"^media/[a-zA-Z0-9_-]+\.(jpg|jpeg|png)$"))return null;try{var bundled=Data.Asset(relative);if(File.Exists(bundled))return bundled;}catch(FileNotFoundException){}var cached=Path.Combine(Data.Home,"news",Path.GetFileName(relative));if(File.Exists(cached))return cached;try{var bytes=await Small("/launcher/"+relative,8*1024*1024,ct);Directory.CreateDirectory(Path.GetDirectoryName(cached)!);File.WriteAllBytes(cached,bytes);return cached;}catch(Exception)when(!ct.IsCancellationRequested){return null;}}
public void Dispose()=>client.Dispose();}
