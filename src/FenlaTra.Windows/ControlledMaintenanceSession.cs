/*
 * Runs a preview-then-execute maintenance action over a cleaner engine and an isolated startup
 * store, both built from the same fixture path. Prepare builds a plan from the selected file ids
 * and startup entries and keeps it as the one pending plan. ExecuteAsync accepts only that plan,
 * within two minutes of its creation, with a separate consent for each sensitive part, and
 * consumes it. The active flag blocks preparing or running while a run is underway. The result
 * merges the deleted, failed and skipped counts from both parts.
 */
using FenlaTra.Core;
namespace FenlaTra.Windows;
public sealed class ControlledMaintenanceSession{ControlledActionPlan? pending;int active;public CleanerEngine Engine{get;}public IsolatedStartupStore Startup{get;}
public ControlledMaintenanceSession(string fixture){Engine=CleanerEngine.ForFunctionalFixtures(fixture);Startup=new(fixture);}
/// <summary>
/// Each part stays null when its selection is empty. A new Prepare replaces the pending plan, so an
/// older plan can no longer be executed.
/// </summary>
public ControlledActionPlan Prepare(Guid scanId,IReadOnlyCollection<Guid> files,IReadOnlyCollection<string> startup){if(Volatile.Read(ref active)!=0)throw new InvalidOperationException("Action déjà en cours.");if(files.Count==0&&startup.Count==0)throw new InvalidOperationException("Sélection vide.");return pending=new(Guid.NewGuid(),DateTimeOffset.UtcNow,files.Count==0?null:Engine.Prepare(scanId,files),startup.Count==0?null:Startup.Prepare(startup));}
/// <summary>
/// Checks run in this order: plan identity and age, then consents, then the atomic claim of active.
/// Pending is cleared only after the claim, so a rejected call leaves the plan usable. A plan
/// stamped 121 seconds ago, or in the future, is refused.
/// </summary>
public async Task<ControlledActionResult> ExecuteAsync(ControlledActionPlan plan,ActionConsents consent,IProgress<ControlledActionProgress>? progress,CancellationToken token){if(plan!=pending||DateTimeOffset.UtcNow-plan.At>TimeSpan.FromMinutes(2)||plan.At>DateTimeOffset.UtcNow)throw new InvalidOperationException("Prévisualisation inconnue, périmée ou déjà consommée.");if((plan.Cleaner is not null&&!consent.PermanentDeletion)||(plan.IncludesCookies&&!consent.Cookies)||(plan.IncludesRecycle&&!consent.Recycle)||(plan.Startup is not null&&!consent.Startup))throw new InvalidOperationException("Chaque opération sensible exige son consentement distinct.");if(Interlocked.Exchange(ref active,1)!=0)throw new InvalidOperationException("Exécution concurrente refusée.");pending=null;CleanerRun? cleaner=null;StartupChangeResult? startupResult=null;var errors=new List<string>();int total=(plan.Cleaner?.Items.Count??0)+(plan.Startup?.Changes.Count??0);int processed=0;
// The cleaner's progress callback overwrites processed with the engine's count instead of adding
// to it.
try{if(plan.Cleaner is{} cleanerPlan&&!token.IsCancellationRequested){progress?.Report(new("CLEANER","Revalidation des fichiers factices",processed,total));var confirmation=Engine.ConfirmScoped(cleanerPlan.Id,true,consent.Cookies,consent.Recycle);cleaner=await Engine.ExecuteAsync(confirmation,new ForwardProgress<int>(n=>{processed=n;progress?.Report(new("CLEANER","Fichiers factices revalidés et traités",processed,total));}),token);}
// Cancellation and the listed exception types are absorbed here, with errors recorded as messages,
// so the cleaner result is still returned. Any other exception propagates, and finally still
// resets active.
if(plan.Startup is{} s&&!token.IsCancellationRequested){try{startupResult=await Task.Run(()=>Startup.Execute(s,consent.Startup,token));processed+=startupResult.Changed;progress?.Report(new("OPTIMIZER","Configuration factice relue après changement",processed,total));}catch(OperationCanceledException)when(token.IsCancellationRequested){}catch(Exception ex)when(ex is IOException or UnauthorizedAccessException or InvalidOperationException){errors.Add(ex.Message);}}
// Skipped is what remains of total, floored at zero. For example, with 5 items, 3 deleted and 1
// failed, skipped is 1.
int deleted=(cleaner?.Results.Count(x=>x.Outcome==CleanOutcome.Deleted)??0)+(startupResult?.Changed??0);int failed=(cleaner?.Results.Count(x=>x.Outcome==CleanOutcome.Failed)??0)+errors.Count;int skipped=Math.Max(0,total-deleted-failed);return new(plan.Id,cleaner,startupResult,deleted,failed,skipped,token.IsCancellationRequested,"Données factices exclusivement. "+string.Join(" ; ",errors)+" Octets logiques supprimés distincts de la variation d’espace libre ; aucune accélération PC déduite.");}
finally{Volatile.Write(ref active,0);}}}
