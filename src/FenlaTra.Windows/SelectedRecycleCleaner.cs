/*
 * Reads the current user's Recycle Bin through the Shell.Application COM object and deletes a
 * confirmed subset of it. Read keeps only Recycle Bin files of type .tmp, .cache or .log, and
 * skips those with excluded names or original folders. It records each kept file's identity stamp
 * in latest. The calls must run in order: ReadAsync, then Prepare with ids from that read, then
 * ExecuteAsync with the same plan object. ExecuteAsync checks every item again and confirms that
 * it is gone after deletion. The Sta helper runs each Shell call on its own STA thread and allows
 * only one at a time.
 */
using System.Collections.Immutable;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using FenlaTra.Core;
using System.Text.RegularExpressions;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;
namespace FenlaTra.Windows;
/// <summary>
/// latest is replaced by every read, pending holds only the most recent Prepare result, and running
/// is 1 while a Shell thread is active.
/// </summary>
public sealed class SelectedRecycleCleaner{readonly bool controlledTest;RecycleSelection? pending;int running;IReadOnlyList<RecycleTarget> latest=Array.Empty<RecycleTarget>();
 public SelectedRecycleCleaner(){}
 public Task<IReadOnlyList<RecycleTarget>> ReadAsync(CancellationToken token)=>Sta(()=>Read(token),token);
IReadOnlyList<RecycleTarget> Read(CancellationToken token){object? shell=null,bin=null,items=null;var result=new List<RecycleTarget>();try{
// Shell namespace 10 is the Recycle Bin. The loop stops after 100 items or 8 seconds, so a bin
// with 250 entries yields at most its first 100.
shell=Activator.CreateInstance(Type.GetTypeFromProgID("Shell.Application")??throw new IOException("Shell indisponible."));bin=shell.GetType().InvokeMember("NameSpace",System.Reflection.BindingFlags.InvokeMethod,null,shell,new object[]{10});items=bin.GetType().InvokeMember("Items",System.Reflection.BindingFlags.InvokeMethod,null,bin,Array.Empty<object>());int count=(int)(items.GetType().InvokeMember("Count",System.Reflection.BindingFlags.GetProperty,null,items,Array.Empty<object>())??0);var clock=Stopwatch.StartNew();for(int i=0;i<Math.Min(count,100)&&clock.Elapsed.TotalSeconds<8;i++){
// A missing DeletedFrom value becomes an empty string, which fails the C:\ origin check in
// Allowed.
token.ThrowIfCancellationRequested();Object? item=items.GetType().InvokeMember("Item",System.Reflection.BindingFlags.InvokeMethod,null,items,new object[]{i});try{string path=Convert.ToString(item.GetType().InvokeMember("Path",System.Reflection.BindingFlags.GetProperty,null,item,Array.Empty<object>()))??"";string name=Convert.ToString(item.GetType().InvokeMember("Name",System.Reflection.BindingFlags.GetProperty,null,item,Array.Empty<object>()))??"";string?origin=Convert.ToString(item.GetType().InvokeMember("ExtendedProperty",System.Reflection.BindingFlags.InvokeMethod,null,item,new object[]{"System.Recycle.DeletedFrom"}));if(!Allowed(path,name,origin ?? ""))continue;
// The Guid in "N" format gives each target a 32-hex-digit id for this read only. Items of the
// caught exception types are skipped silently, and every item's COM wrapper is released.
var pins=CleanerFileSafety.PinAncestors(path);try{var stamp=CleanerFileSafety.Inspect(path);if(CleanerFileSafety.RejectStamp(stamp)==null)result.Add(new RecycleTarget(Guid.NewGuid().ToString("N"),path,name,origin ?? "",stamp));
}finally{foreach(var pin in pins)pin.Dispose();}}catch(Exception ex)when(ex is IOException or UnauthorizedAccessException or COMException or System.ComponentModel.Win32Exception){}
finally{Release(item);}}}finally{Release(items);Release(bin);Release(shell);}
// Ids from an earlier read no longer resolve in Prepare once this list is replaced.
return latest=result.ToImmutableArray();
}
 /// <summary>
 /// The file must sit directly in C:\$Recycle.Bin\&lt;current user SID&gt; and its name must start
 /// with "$R". A missing SID throws IOException, which the callers catch per item.
 /// </summary>
 static bool Allowed(string path,string name,string origin){var root="C:\\$Recycle.Bin";var sid=WindowsIdentity.GetCurrent().User?.Value??throw new IOException("SID inconnu.");var own=Path.Combine(root,sid);if(!CleanerFileSafety.Same(Path.GetDirectoryName(path)??"",own)||!Path.GetFileName(path).StartsWith("$R",StringComparison.Ordinal))return false;bool test=false;
  if(!origin.StartsWith("C:\\",StringComparison.OrdinalIgnoreCase)||(!test&&origin.Contains("TRINITY",StringComparison.OrdinalIgnoreCase))||origin.Contains("PulseOptimizer",StringComparison.OrdinalIgnoreCase)||origin.Contains("backup",StringComparison.OrdinalIgnoreCase)||origin.Contains("sauvegarde",StringComparison.OrdinalIgnoreCase)||origin.Contains("OneDrive",StringComparison.OrdinalIgnoreCase))return false;
  // The check uses substrings, so "keyboard.log" is rejected because it contains "key".
  string lower=name.ToLowerInvariant();if(new[]{"wallet","password","login","credential","key","seed","favori","bookmark","extension"}.Any(lower.Contains))return false;
  // Only the extension of the displayed name counts: "a.TMP" passes, but "a.tmp.bak" does not.
  return(new[]{".tmp",".cache",".log"}).Contains(Path.GetExtension(name),StringComparer.OrdinalIgnoreCase);
 }
 /// <summary>
 /// Empty or duplicate id sets are refused. Each id must match an entry in latest, and the new plan
 /// replaces any earlier pending one.
 /// </summary>
 public RecycleSelection Prepare(IReadOnlyCollection<string> ids){if(ids.Count==0||ids.Count!=ids.Distinct().Count())throw new InvalidOperationException("Choisissez les seuls éléments à effacer.");
 return pending=new(Guid.NewGuid(),DateTimeOffset.UtcNow,ids.Select(id=>latest.SingleOrDefault(x=>x.Id==id)??throw new InvalidOperationException("Hors aperçu.")).ToImmutableArray());}
 /// <summary>
 /// A plan prepared 121 seconds ago fails the two-minute check. A plan object other than the
 /// current pending one also fails.
 /// </summary>
 public Task<RecycleSelectionResult> ExecuteAsync(RecycleSelection plan,bool consent,CancellationToken token,Action<CleanerItemResult>? receipt=null){if(!consent||!ReferenceEquals(plan,pending)||DateTimeOffset.UtcNow-plan.At>TimeSpan.FromMinutes(2))throw new InvalidOperationException("Confirmation distincte récente requise.");
 if(controlledTest&&plan.Items.Any(x=>!Regex.IsMatch(Path.GetFileName(x.OriginalFolder),"^FENLATRA-RECYCLETEST-[a-f0-9]{32}$")||!File.Exists(Path.Combine(x.OriginalFolder,".trinity-recycle-fixture"))||x.Name!="owned-pilot.tmp"||x.Identity.Length!=96))throw new InvalidOperationException("Banc Shell limité au seul nouveau fichier factice de 96 octets.");
 // pending is cleared before the thread starts, so a plan can run only once. The worker gets
 // CancellationToken.None, and cancellation is checked per item, so unprocessed items are marked
 // Canceled with 0 bytes.
 pending=null;return Sta(()=>{int ok=0,failed=0,canceled=0;long bytes=0;var lines=new List<string>();var results=new List<CleanerItemResult>();foreach(var item in plan.Items){if(token.IsCancellationRequested){canceled++;var stopped=new CleanerItemResult(Guid.Parse(item.Id),item.ShellPath,CleanOutcome.Canceled,0,"Canceled before Shell deletion");results.Add(stopped);receipt?.Invoke(stopped);continue;}var pins=CleanerFileSafety.PinAncestors(item.ShellPath);try{
  // The fresh stamp must equal the one recorded at read time, otherwise the item fails without
  // being deleted.
  if(!Allowed(item.ShellPath,item.Name,item.OriginalFolder)||CleanerFileSafety.Inspect(item.ShellPath)!=item.Identity)throw new IOException("Élément remplacé ou exclu.");
  // Native errors 2 and 3 (file or path not found) mean the item is gone. The unsigned subtraction
  // accepts exactly those two codes. The item fails if the same volume and file id still exist.
  ShellFileOperation.Delete(item.ShellPath,false);bool still=false;try{var after=CleanerFileSafety.Inspect(item.ShellPath);still=after.Volume==item.Identity.Volume&&after.FileIdLow==item.Identity.FileIdLow&&after.FileIdHigh==item.Identity.FileIdHigh;}catch(System.ComponentModel.Win32Exception ex)when((uint)(ex.NativeErrorCode-2)<=1){}if(still)throw new IOException("Disparition non confirmée.");ok++;bytes+=item.Identity.Length;lines.Add(item.Name+" : élément Shell supprimé, disparition vérifiée.");
  var success=new CleanerItemResult(Guid.Parse(item.Id),item.ShellPath,CleanOutcome.Deleted,item.Identity.Length,"Shell deletion and disappearance verified");
  // receipt is called as each item finishes, and the ancestor pins are released whatever the
  // outcome.
  results.Add(success);receipt?.Invoke(success);}catch(Exception ex)when(ex is IOException or UnauthorizedAccessException or COMException or System.ComponentModel.Win32Exception){failed++;lines.Add(item.Name+" : "+ex.Message);var refused=new CleanerItemResult(Guid.Parse(item.Id),item.ShellPath,CleanOutcome.Failed,0,"Shell refused or failed");results.Add(refused);receipt?.Invoke(refused);}finally{foreach(var pin in pins)pin.Dispose();}}return new RecycleSelectionResult(plan.Id,ok,failed,canceled,bytes,lines){ Results=results};},CancellationToken.None);
}
/// <summary>
/// A second call while one is running throws at once. The new background thread uses STA for the
/// Shell COM objects, and asynchronous continuations keep awaiting code off that thread.
/// </summary>
Task<T> Sta<T>(Func<T> operation,CancellationToken token){if(Interlocked.CompareExchange(ref running,1,0)!=0)throw new InvalidOperationException("Une opération Shell est en cours.");var completion=new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);var worker=new Thread(()=>{try{token.ThrowIfCancellationRequested();completion.SetResult(operation());}catch(Exception ex){completion.SetException(ex);}finally{Interlocked.Exchange(ref running,0);}}){IsBackground=true,Name="TRINITY · sélection corbeille"};worker.SetApartmentState(ApartmentState.STA);worker.Start();return completion.Task;}
static void Release(object? o){if(o!=null&&Marshal.IsComObject(o))Marshal.ReleaseComObject(o);}
}
