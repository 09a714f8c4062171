/*
 * Runs four maintenance modules one after another and gathers their logs, remarks, errors and
 * guidance actions into one result, reporting progress events as it goes. Diagnostics are
 * collected once, during the optimizer module, and the storage and health modules reuse that
 * snapshot instead of reading again. Every progress event is also stored in a list capped at 160
 * entries; when it is full, the oldest Count event is dropped, or the oldest event if there is no
 * Count event. Only one analysis may run at a time: a second concurrent call throws until the
 * first one finishes.
 */
using System.Diagnostics;
using System.Linq;

namespace FenlaTra.Core;

/// <summary>Exécute à la suite les modules d’optimisation, de nettoyage, de stockage et de santé. Les modules déjà relevés alimentent les analyses suivantes afin d’exploiter toutes les mesures effectivement collectées sans lectures redondantes. Les actions proposées restent des guidages, sans action automatique destructrice.</summary>
public sealed class MaintenanceCoordinator(IDiagnosticCollector diagnostics,IPerformanceCollector performance,Func<ICleanerEngine> cleaner,IHardwareReader hardware){const int limit=160;private int active;public async Task<MaintenanceResult> AnalyzeAsync(IProgress<MaintenanceProgress>? progress,CancellationToken token){if(Interlocked.Exchange(ref active,1)!=0)throw new InvalidOperationException("Analyse déjà en cours.");var total=Stopwatch.StartNew();var modules=new List<ModuleResult>();var events=new List<MaintenanceEvent>();var sequence=0;DiagnosticSnapshot? diagnostic=null;Measurement<ProcessSnapshot>? processes=null;Measurement<IReadOnlyList<StartupEntry>>? startup=null;CleanerScan? scan=null;HardwareInfo? hardwareInfo=null;void Publish(string module,string operation,int elements,string unit,bool known,ActivityKind kind,ModuleResult? confirmed=null,DiagnosticSnapshot? snapshot=null){MaintenanceEvent item=new(++sequence,DateTimeOffset.UtcNow,module,operation,elements,unit,known,kind,confirmed?.Summary??"");if(events.Count==limit){var remove=events.FindIndex(x=>x.Kind==ActivityKind.Count);events.RemoveAt(remove>=0?remove:0);}events.Add(item);progress?.Report(new MaintenanceProgress(module,operation,elements,unit,modules.Count(x=>x.State!=ModuleState.NotStarted)){Event=item,Confirmed=confirmed,Diagnostic=snapshot});}
// These collectors write into variables captured by the whole analysis, so a value read by one
// module stays visible to the modules after it and to the final result.
async Task DiagnosticsAsync(){diagnostic=await diagnostics.CollectAsync(token,true);}async Task ProcessAsync(){processes=await performance.ReadProcessesAsync(token);}async Task StartupAsync(){startup=await performance.ReadStartupAsync(token);}async Task HardwareAsync(){hardwareInfo=await hardware.ReadAsync(token);}
// The finally block clears the busy flag even when an exception escapes, so a failed run does not
// block later calls.
try{
// The order matters: STORAGE and HEALTH depend on the diagnostic snapshot that OPTIMIZER fills, so
// reordering would leave them without volume or Windows data.
string[] catalogue={"OPTIMIZER","CLEANER","STORAGE","HEALTH"};
// Cancellation is checked before each module starts. Any module reached after cancellation is
// recorded as NotStarted with an unknown count and published as Skipped, so the result always
// lists all four modules.
for(var index=0;index<catalogue.Length;index++){string name=catalogue[index];if(token.IsCancellationRequested){ModuleResult skipped=new(name,ModuleState.NotStarted,DateTimeOffset.UtcNow,0,"éléments","Non démarré après annulation",Array.Empty<string>(),Array.Empty<string>(),Array.Empty<string>(),Array.Empty<MaintenanceAction>()){CountKnown=false};modules.Add(skipped);Publish(name,skipped.Summary,0,"éléments",false,ActivityKind.Skipped,skipped);}
else{var module=Stopwatch.StartNew();Publish(name,"Lecture en cours",0,"éléments",false,ActivityKind.Started);var log=new List<string>();var remarks=new List<string>();var errors=new List<string>();var actions=new List<MaintenanceAction>();var count=0;var lastCount=0;var unit="mesures";var known=false;var state=ModuleState.Complete;
// A collector failure becomes an error entry and marks the module Partial instead of stopping the
// analysis. An OperationCanceledException is rethrown only when this token was cancelled; one
// raised for another reason is treated as an ordinary failure.
async Task Run(string name,string unit,Func<Task> collect){try{await collect();}catch(OperationCanceledException) when(token.IsCancellationRequested){throw;}catch(Exception exception){errors.Add(exception.GetType().Name+" : "+exception.Message);state=ModuleState.Partial;Publish(name,"Source inaccessible · détail dans les limites",count,unit,known,ActivityKind.Activity);}}
// Each cleaner progress update records the running examined count in lastCount. The activity text
// is matched case-insensitively by prefix to one of three fixed labels, with a generic label for
// anything else.
async Task CleanerAsync(){void CleanerStep(CleanerProgress update){lastCount=update.Examined;known=true;string operation=update.Activity.StartsWith("Cache",StringComparison.OrdinalIgnoreCase)?"Vérification des caches accessibles":update.Activity.StartsWith("Temporaires Windows",StringComparison.OrdinalIgnoreCase)?"Vérification des temporaires Windows":update.Activity.StartsWith("Temporaires utilisateur",StringComparison.OrdinalIgnoreCase)?"Vérification des temporaires utilisateur":"Lecture des métadonnées Cleaner";Publish(name,operation,update.Examined,unit,true,ActivityKind.Count);}
// The factory is called on each analysis, so every scan gets an engine from it rather than one
// kept between runs.
ICleanerEngine engine=cleaner();scan=await engine.ScanAsync(new ForwardProgress<CleanerProgress>(CleanerStep),token);}
// Only token cancellation is caught here. Any other exception thrown outside Run escapes
// AnalyzeAsync, and the finally block still resets the busy flag.
try{
// Diagnostics run first so the published snapshot and the later modules have diagnostic available.
if(name=="OPTIMIZER"){unit="processus";Publish(name,"Mesure CPU, mémoire, Windows et volumes",0,unit,false,ActivityKind.Activity);await Run(name,unit,DiagnosticsAsync);Publish(name,"Relevé matériel retourné",0,unit,false,ActivityKind.Activity,snapshot:diagnostic);Publish(name,"Lecture des processus Windows",0,unit,false,ActivityKind.Activity);await Run(name,unit,ProcessAsync);count=processes?.Value?.EnumeratedCount??0;known=processes?.Value is not null;Publish(name,"Processus relevés",count,unit,known,ActivityKind.Count);Publish(name,"Lecture des déclarations de démarrage",count,unit,known,ActivityKind.Activity);await Run(name,unit,StartupAsync);log.Add($"CPU : {(diagnostic?.Cpu.Value is {} cpu?$"{cpu.UsedPercent:0.0} % · {cpu.LogicalProcessors} processeurs logiques":"indisponible")}");log.Add($"RAM : {(diagnostic?.Memory.Value is {} ram?$"{ram.UsedPercent:0.0} % · {MetricMath.Size(ram.TotalBytes-ram.UsedBytes)} disponibles":"indisponible")}");
// Processes with no CPU measurement are left out before ranking, so an unknown value is never
// reported as the top consumer.
if(processes?.Value is {} snapshot&&snapshot.Processes.Where(x=>x.CpuPercent is not null).OrderByDescending(x=>x.CpuPercent).FirstOrDefault() is {} top)log.Add($"Processus CPU relevé : {top.Name} · {top.CpuPercent:0.00} %");
log.Add($"{(known?count.ToString():"Nombre inconnu")} processus ; {startup?.Value?.Count.ToString()??"nombre inconnu"} déclarations de démarrage.");
log.Add(startup?.Value is {Count:>0}?"Conseil facultatif : examiner les applications au démarrage. Aucune désactivation automatique.":"Aucune recommandation d’optimisation confirmée.");
log.AddRange(OptimizerInsights.Describe(diagnostic,processes,startup));
// The module stays Complete only if diagnostics, processes and startup entries were all fully
// available.
if(diagnostic is null||processes?.State is not Availability.Available||startup?.State is not Availability.Available)state=ModuleState.Partial;
// The boolean passed to the startup action is true only when startup entries were actually read.
remarks.Add("Processus non accessibles et CPU non mesurés conservés comme inconnus.");actions.Add(new MaintenanceAction("startup-guide","Examiner le démarrage dans Windows","Guidage : ouvrir les paramètres officiels ; aucune modification par TRINITY.",startup?.Value is not null,"Faible · guidage","Collecteur de démarrage"));}
// If the scan returned nothing, the count falls back to the last progress value. The module is
// still Unavailable because no confirmed scan exists. Deletable sizes with a null byte count add
// 0.
if(name=="CLEANER"){unit="entrées Cleaner";await Run(name,unit,CleanerAsync);count=scan?.Categories.Sum(x=>x.Examined)??lastCount;known=scan is not null||known;if(scan is not null){log.Add($"{scan.Items.Count(x=>x.CanDelete)} fichiers admissibles · {MetricMath.Size((ulong)scan.Items.Where(x=>x.CanDelete).Sum(x=>x.Bytes??0))} potentiels.");log.Add($"{scan.Categories.Sum(x=>x.Excluded)} exclus · {scan.Categories.Sum(x=>x.Inaccessible)} accès indisponibles.");remarks.AddRange(scan.Categories.Select(x=>$"{x.Name} : {x.Excluded} exclus, {x.Inaccessible} indisponibles · {x.Detail}"));remarks.Add("Motifs détaillés des exclusions : "+string.Join(" ; ",scan.ExclusionReasons.Select(x=>$"{x.Key} : {x.Value}")));if(!scan.Complete)state=ModuleState.Partial;}else state=ModuleState.Unavailable;
log.Add("Caches observés ≠ espace récupérable. Cookies et corbeille séparés, suppression personnelle verrouillée.");}
if(name=="STORAGE"){unit="volumes";known=diagnostic?.Volumes.Value is not null;
Publish(name,"Exploitation du relevé des volumes déjà mesuré",0,unit,known,ActivityKind.Activity);
// A root such as "D:\" yields "D:". A root that does not start with a letter and a colon is shown
// as "volume". Used space is computed as total minus free bytes.
foreach(var volume in diagnostic?.Volumes.Value??Array.Empty<VolumeData>()){token.ThrowIfCancellationRequested();count++;string letter=volume.Root.Length>=2&&char.IsLetter(volume.Root[0])&&volume.Root[1]==':'?volume.Root[..2]:"volume";Publish(name,$"Vérification du relevé {letter}",count,unit,true,ActivityKind.Count);log.Add(volume.State!=Availability.Available?$"{letter} indisponible":$"{letter} {volume.Label} · {MetricMath.Size((ulong)(volume.TotalBytes-volume.FreeBytes))} utilisés / {MetricMath.Size((ulong)volume.TotalBytes)} · {volume.UsedPercent:0.0} % occupés");}
// A missing volume list makes the module Unavailable. A list returned with non-Available state
// only makes it Partial.
if(diagnostic?.Volumes.Value is null)state=ModuleState.Unavailable;else if(diagnostic.Volumes.State!=Availability.Available)state=ModuleState.Partial;
remarks.Add("Métadonnées déjà collectées, sans nouvelle lecture du contenu des disques. Types et doublons exacts : analyse séparée d'un dossier choisi, jamais de parcours automatique.");actions.Add(new MaintenanceAction("storage-guide","Consulter le stockage Windows","Guidage : ouvrir les paramètres officiels ; aucun nettoyage automatique.",diagnostic?.Windows.Value is not null,"Faible · guidage","Destination Windows fixe"));
}
// The count here is 1 when Windows information exists and 0 otherwise. It can rise to 2 below if
// hardware data arrives.
if(name=="HEALTH"){unit="sources";count=diagnostic?.Windows.Value is not null?1:0;known=count>0;
Publish(name,"Vérification des informations Windows déjà relevées",count,unit,known,ActivityKind.Count);
Publish(name,"Lecture des métadonnées matérielles et marqueurs Windows",count,unit,known,ActivityKind.Activity);
await Run(name,unit,HardwareAsync);
// When hardwareInfo is null, both tests are false, so nothing is added.
if(hardwareInfo?.PhysicalCores is not null||hardwareInfo?.Disks.Count>0){count++;known=true;}
// The null-conditional test comes first. When hardwareInfo is null, the condition is already true,
// so Disks is never read on a null object.
if(hardwareInfo?.PhysicalCores is null||hardwareInfo.Disks.Count==0||diagnostic?.Windows.Value is null)state=ModuleState.Partial;
// Any finding whose state is "INCONNU" or "DONNÉE INDISPONIBLE" marks the module Partial.
log.Add(diagnostic?.Windows.Value is {} windows?$"{windows.Name} · {windows.Version}":"Version Windows indisponible");log.Add(hardwareInfo?.Reboot??"Redémarrage requis : inconnu");foreach(var finding in hardwareInfo?.Findings??Array.Empty<HealthFinding>())log.Add($"{finding.Source} · {finding.State} · {finding.Detail}");if(hardwareInfo?.Findings.Any(x=>x.State is "INCONNU" or "DONNÉE INDISPONIBLE")==true)state=ModuleState.Partial;remarks.Add("SMART brut et fiabilité exhaustive non garantis. Aucun score global ni réparation.");}
}catch(OperationCanceledException) when(token.IsCancellationRequested){state=ModuleState.Canceled;count=Math.Max(count,lastCount);remarks.Add("Annulation : seuls les relevés retournés sont confirmés.");}
// Cancellation overrides every other state. Errors make the module Unavailable only when nothing
// was counted; with a nonzero count it stays Partial.
if(token.IsCancellationRequested)state=ModuleState.Canceled;else if(errors.Count>0&&count==0)state=ModuleState.Unavailable;
// Partial, and any other state not listed here, is labelled "Partiel".
string result=state switch{ModuleState.Complete=>"Terminé",ModuleState.Canceled=>"Annulé",ModuleState.Unavailable=>"Indisponible",_=>"Partiel"};
// Seconds comes from this module's own stopwatch. The completed event carries the confirmed
// result, so listeners see its summary.
ModuleResult confirmed=new(name,state,DateTimeOffset.UtcNow,count,unit,result,log,remarks,errors,actions){CountKnown=known,Seconds=module.Elapsed.TotalSeconds};modules.Add(confirmed);Publish(name,result,count,unit,known,ActivityKind.Completed,confirmed);}}
// The result records whether cancellation occurred and a snapshot array of the capped event list,
// so later additions to the list do not affect it.
Publish("TRINITY","Préparation du bilan confirmé",0,"",false,ActivityKind.Activity);return new MaintenanceResult(Guid.NewGuid(),DateTimeOffset.UtcNow,modules,diagnostic,processes,startup,scan,hardwareInfo,token.IsCancellationRequested,total.Elapsed.TotalSeconds){Events=events.ToArray()};
}finally{Volatile.Write(ref active,0);}}
}
