/*
 * Runs a two-step maintenance flow whose only effect is opening Windows settings pages. Prepare
 * checks the chosen action ids and saves the resulting plan as the single pending one. Execute
 * runs that plan only for the same result and only within twenty minutes, then clears it so it
 * cannot run twice.
 */
namespace FenlaTra.Core;
public sealed record MaintenancePlan(Guid Id,Guid ResultId,DateTimeOffset At,IReadOnlyList<MaintenanceAction> Items);
public sealed record MaintenanceOutcome(DateTimeOffset At,int Cleaned,long? RecoveredBytes,int Optimized,int GuidesOpened,int Refused,int Ignored,IReadOnlyList<string> Errors,string Detail);
/// <summary>
/// Duplicate or unknown ids throw, and plan items keep the caller's order. ToDictionary also throws
/// if two modules share an action id. Each call replaces the pending plan, so an earlier plan stops
/// being accepted.
/// </summary>
public sealed class MaintenanceActionGate{MaintenancePlan? pending;public MaintenancePlan Prepare(MaintenanceResult result,IReadOnlyCollection<string> selected){Dictionary<string,MaintenanceAction> candidates=result.Modules.SelectMany(x=>x.Actions).ToDictionary(x=>x.Id); if(selected.Distinct().Count()!=selected.Count || selected.Any(x=>!candidates.ContainsKey(x))) throw new InvalidOperationException("Sélection non reconnue."); return pending=new(Guid.NewGuid(),result.Id,DateTimeOffset.UtcNow,selected.Select(x=>candidates[x]).ToArray());}
 /// <summary>
 /// Unavailable actions and actions other than the two guides count as ignored, even without
 /// consent. Without consent, each guide counts as refused. A false or throwing open call is
 /// recorded as an error. Cleaned and Optimized are always 0.
 /// </summary>
 public MaintenanceOutcome Execute(MaintenanceResult current,MaintenancePlan plan,bool consent,Func<string,bool> open){if(pending!=plan || current.Id!=plan.ResultId || DateTimeOffset.UtcNow-plan.At>TimeSpan.FromMinutes(20)) throw new InvalidOperationException("Prévisualisation périmée ou inconnue."); pending=null;int openedCount=0,ignored=0,refused=0; List<string> errors=[]; foreach(MaintenanceAction a in plan.Items){if(!a.Available||(a.Id is not "startup-guide" and not "storage-guide")){ignored++;continue;} if(!consent){refused++;continue;} try{if(open(a.Id=="startup-guide"?"ms-settings:startupapps":"ms-settings:storagesense"))openedCount++;else errors.Add(a.Title+" : ouverture non confirmée.");}catch(Exception e){errors.Add(e.Message);}} return new(DateTimeOffset.UtcNow,0,null,0,openedCount,refused,ignored,errors,"Aucune suppression ni optimisation autonome. Les paramètres ouverts restent sous votre contrôle. Espace récupéré non mesuré ; comparaison avant/après sans objet.");}}
