/*
 * Fetches, stages and installs a newer launcher executable described by a signed update.json
 * manifest. Prepare downloads the release into a hash-named file under Data.Home/updates and
 * records it in pending.json. HasPending, StartApply and Apply each re-check that record against
 * the cached manifest and its signature before acting. StartApply starts a copy of the running
 * executable with --apply-update, the target path and its process id, the same values Apply takes;
 * InstallRelease then waits for the old process, swaps the file through TransactionalReplace and
 * waits for the new version to call Healthy. rejected.txt holds one hash that later checks skip.
 */
using System.Diagnostics;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Prinelix;
/// <summary>
/// Records compare by value, so VerifiedPending needs all four fields to equal the signed manifest
/// exactly.
/// </summary>
public sealed record LauncherUpdate(string Version,string Url,long Size,string Sha256);
public static class Updater{
public static readonly Version Current=typeof(Updater).Assembly.GetName().Version!;
static string Pending=>Path.Combine(Data.Home,"updates","pending.json");
static string Rejected=>Path.Combine(Data.Home,"updates","rejected.txt");
public static bool IsNewer(string version)=>Regex.IsMatch(version,@"^\d+\.\d+\.\d+$")&&Version.TryParse(version,out var parsed)&&parsed>new Version(Current.Major,Current.Minor,Current.Build);
public static async Task<bool> Prepare(Transport transport,IProgress<TransferProgress>? progress,CancellationToken ct){
 var release=await transport.Signed<LauncherUpdate>("update.json",ct);
 // The size cap is 500 MiB, 524,288,000 bytes; a size of zero or less is also refused.
 if(!IsNewer(release.Version)||release.Size<=0||release.Size>500L*1024*1024||!Data.GoodHash(release.Sha256))return false;
 // rejected.txt holds a single hash, so only the most recently rejected release is skipped here.
 if(File.Exists(Rejected)&&File.ReadAllText(Rejected)==release.Sha256)return false;
 // The file name depends only on the hash, so a second Prepare for the same release resumes into
 // the same file inside Transport.Download.
 string path=DownloadPath(release);
 await transport.Download(new ArchiveEntry(release.Url,release.Size,release.Sha256),path,progress,"Обновляем лаунчер",ct);
 // This runs before pending.json is written, so a binary whose embedded version differs throws and
 // is never recorded.
 ValidateBinary(path,release);
 Data.Save(Pending,release);
 return true;
}
/// <summary>
/// Only major, minor and build are compared, so the revision part of the file's FileVersion is
/// ignored; a missing or unparsable FileVersion also throws.
/// </summary>
static void ValidateBinary(string path,LauncherUpdate update){
 if(!Version.TryParse(FileVersionInfo.GetVersionInfo(path).FileVersion,out var actual)||!Version.TryParse(update.Version,out var expected)||actual.Major!=expected.Major||actual.Minor!=expected.Minor||actual.Build!=expected.Build)throw new InvalidDataException("Версия EXE не совпадает с выпуском обновления");
}
static string DownloadPath(LauncherUpdate update){
 // The hash becomes part of a file name, so it is checked again for callers that read it from
 // pending.json.
 if(!Data.GoodHash(update.Sha256))throw new InvalidDataException("Неверная подпись обновления");
 return Path.Combine(Data.Home,"updates","launcher-"+update.Sha256+".exe");
}
/// <summary>
/// Re-verifies the cached update.json against its .sig, which Transport.Signed stores under
/// Data.Home/metadata, and requires pending.json to equal it. An edited record, or one left behind
/// by a newer manifest, is refused.
/// </summary>
static LauncherUpdate VerifiedPending(){
 var update=Data.Read<LauncherUpdate>(Pending);
 var manifestPath=Path.Combine(Data.Home,"metadata","update.json");
 var bytes=File.ReadAllBytes(manifestPath);
 if(!Transport.VerifySignature(bytes,File.ReadAllBytes(manifestPath+".sig")))throw new InvalidDataException("Подпись обновления не прошла проверку");
 var signed=JsonSerializer.Deserialize<LauncherUpdate>(bytes,Data.Json);
 if(update!=signed)throw new InvalidDataException("Обновление отличается от подписанного выпуска");
 return update;
}
/// <summary>
/// The size is compared before hashing, so a wrong file is dropped without reading it. Any
/// exception, such as a missing cached manifest, also discards the record and returns false.
/// </summary>
public static async Task<bool> HasPending(){
 try{
 if(!File.Exists(Pending))return false;
 var update=VerifiedPending();
 if(File.Exists(Rejected)&&File.ReadAllText(Rejected)==update.Sha256){DiscardPending();return false;}
 if(!IsNewer(update.Version)){DiscardPending();return false;}
 string file=DownloadPath(update);
 bool usable=File.Exists(file)&&new FileInfo(file).Length==update.Size;
 if(usable)usable=await Data.Hash(file)==update.Sha256;
 if(usable)return true;
 DiscardPending();
 return false;
 }catch{DiscardPending();return false;}
}
/// <summary>
/// The replacer runs from a copy because the running executable is the file that will be replaced.
/// </summary>
public static void StartApply(){
 var update=VerifiedPending();
 if(!IsNewer(update.Version))return;
 string current=Environment.ProcessPath!;
 string copy=Path.Combine(Data.Home,"updates","apply-"+Guid.NewGuid().ToString("N")+".exe");
 try{File.Copy(current,copy);var info=new ProcessStartInfo(copy){UseShellExecute=true,WindowStyle=ProcessWindowStyle.Hidden};info.ArgumentList.Add("--apply-update");info.ArgumentList.Add(current);info.ArgumentList.Add(Environment.ProcessId.ToString());
 // Writes and deletes a probe file in the launcher's directory. If access is denied, the replacer
 // is started with the runas verb for elevation.
 try{
  string directory=Path.GetDirectoryName(current)!;
  string probe=Path.Combine(directory,".prinelix-write-test-"+Guid.NewGuid().ToString("N"));
  File.WriteAllText(probe,"");
  File.Delete(probe);
 }catch(UnauthorizedAccessException){info.Verb="runas";}
 // The hash is marked rejected before launching. Only a confirmed healthy start, or a replacer that
 // never started, clears the mark, so a crash mid-swap is not retried forever.
 File.WriteAllText(Rejected,update.Sha256);
 // A null Process counts as a failed start; the using only releases the handle and does not wait
 // for the replacer.
 using var replacer=Process.Start(info)??throw new IOException("Не удалось запустить установку обновления.");
 }catch{DiscardPending();if(File.Exists(Rejected)&&File.ReadAllText(Rejected)==update.Sha256)File.Delete(Rejected);throw;}
}
/// <summary>
/// Refuses a release that is no longer newer than this build. Any failure deletes pending.json
/// before rethrowing.
/// </summary>
public static async Task Apply(string target,int parentId){
 try{var update=VerifiedPending();if(!IsNewer(update.Version))throw new InvalidDataException("Обновление уже установлено.");await InstallRelease(update,DownloadPath(update),target,parentId);}
 catch{DiscardPending();throw;}
}
/// <summary>
/// The replacer runs from StartApply's copy, so its own bytes must still equal the target's,
/// compared by size first and then by hash. The target must be a different .exe path that still
/// exists.
/// </summary>
internal static async Task ValidateTarget(string target){
 string source=Path.GetFullPath(Environment.ProcessPath!);
 if(!(Path.GetExtension(target).Equals(".exe",StringComparison.OrdinalIgnoreCase)&&!string.Equals(source,target,StringComparison.OrdinalIgnoreCase)&&File.Exists(target)&&new FileInfo(source).Length==new FileInfo(target).Length&&await Data.Hash(source)==await Data.Hash(target)))throw new InvalidDataException("Файл лаунчера изменился. Повторите обновление из исходного файла.");
}
internal static async Task InstallRelease(LauncherUpdate update,string source,string target,int parentId){
 // Guid "N" format gives 32 lowercase hex digits, which is exactly what Healthy accepts.
 string token=Guid.NewGuid().ToString("N");
 string health=Path.Combine(Data.Home,"updates","healthy-"+token);
 Process? launched=null;
 bool canRestart=false;
 try{
  // The downloaded file is checked again here because it may have changed on disk since Prepare.
  if(!Data.GoodHash(update.Sha256)||new FileInfo(source).Length!=update.Size||await Data.Hash(source)!=update.Sha256)throw new InvalidDataException("Файл обновления повреждён.");
  ValidateBinary(source,update);
  target=Path.GetFullPath(target);
  await ValidateTarget(target);
  // The parent's executable must be the target. The wait is capped at 60 s, and a timeout throws
  // before any file is touched. ArgumentException means the parent has already exited and is
  // ignored.
  try{using var parent=Process.GetProcessById(parentId);if(!string.Equals(parent.MainModule?.FileName,target,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Процесс лаунчера не совпал.");using var ready=new CancellationTokenSource(TimeSpan.FromSeconds(60));await parent.WaitForExitAsync(ready.Token);}catch(ArgumentException){}
  // From here the old launcher is gone, so the catch block starts the target again.
  canRestart=true;
  await TransactionalReplace(source,target,async()=>{var start=new ProcessStartInfo(target){UseShellExecute=true,WorkingDirectory=Path.GetDirectoryName(target)!};start.ArgumentList.Add("--updated");start.ArgumentList.Add(token);launched=Process.Start(start)??throw new IOException("Не удалось запустить обновление");
   // Polls up to 150 times every 200 ms, about 30 s, and stops early if the marker appears or the
   // process exits. Without the marker, the new process is killed and the throw makes
   // TransactionalReplace restore the backup.
   for(int i=0;i<150&&!File.Exists(health)&&!launched.HasExited;i++)await Task.Delay(200);if(!File.Exists(health)){if(!launched.HasExited){launched.Kill();await launched.WaitForExitAsync();}throw new IOException("Новая версия не подтвердила запуск");}});
  // After success, the health marker, the pending record and StartApply's rejected mark for this
  // hash are all cleared.
  File.Delete(health);DiscardPending();if(File.Exists(Rejected)&&File.ReadAllText(Rejected)==update.Sha256)File.Delete(Rejected);
 }catch{
  if(launched is{HasExited:false}){launched.Kill();await launched.WaitForExitAsync();}
  // Marks the hash rejected so Prepare and HasPending skip it; errors writing the mark are
  // ignored.
  DiscardPending();try{Directory.CreateDirectory(Path.GetDirectoryName(Rejected)!);if(Data.GoodHash(update.Sha256))File.WriteAllText(Rejected,update.Sha256);}catch(IOException){}catch(UnauthorizedAccessException){}
  // Starts whatever file now sits at the target so a launcher is running again; start errors are
  // ignored.
  if(canRestart){try{var start=new ProcessStartInfo(target){UseShellExecute=true,WorkingDirectory=Path.GetDirectoryName(target)!};using(Process.Start(start)){}}catch(System.ComponentModel.Win32Exception){}catch(IOException){}catch(UnauthorizedAccessException){}}
  throw;
 }finally{launched?.Dispose();}
}
/// <summary>
/// A missing file is not an error for File.Delete, and IO or access errors are swallowed.
/// </summary>
static void DiscardPending(){try{File.Delete(Pending);}catch(IOException){}catch(UnauthorizedAccessException){}}
/// <summary>
/// Copies the source to target.next, then File.Replace swaps it in and keeps the old file as
/// .previous-xxxxxxxx. If healthCheck throws, the backup is swapped back, the new file is kept as
/// .failed-xxxxxxxx, and the exception is rethrown.
/// </summary>
internal static async Task TransactionalReplace(string source,string target,Func<Task> healthCheck){
 string next=target+".next";
 string backup=target+".previous-"+Guid.NewGuid().ToString("N")[..8];
 File.Copy(source,next,true);
 File.Replace(next,target,backup,true);try{await healthCheck();}catch{File.Replace(backup,target,target+".failed-"+Guid.NewGuid().ToString("N")[..8],true);throw;}
}
/// <summary>
/// Writes the marker InstallRelease polls for. The token must be 32 lowercase hex characters, so it
/// cannot add path segments to the marker name.
/// </summary>
public static void Healthy(string token){if(Regex.IsMatch(token,"^[a-f0-9]{32}$")){Directory.CreateDirectory(Path.GetDirectoryName(Pending)!);File.WriteAllText(Path.Combine(Data.Home,"updates","healthy-"+token),"ok");}}
}
