/*
 * Drives a disk-cleaning screen: it scans through an engine, turns the scan into selectable rows,
 * and sends the confirmed selection to a trial-aware executor. It also runs read-only side
 * analyses of a chosen folder and the recycle bin, and merges cleaning history. Every long
 * operation goes through Start and Run, which share one busy flag, one cancellation source and the
 * current task, so only one operation runs at a time. A separate token and task track the
 * trial-status refresh, which runs on its own and also runs after each execution. Scan state is
 * rebuilt by AdoptScan and discarded after ExecuteAsync, so a new analysis is needed before the
 * next cleaning.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using FenlaTra.Core;
using FenlaTra.Windows;

namespace FenlaTra.App;

public sealed class CleanerViewModel:Observable{
    /// <summary>
    /// selectingBatch silences the per-row SelectionChanged handler while many rows change at once,
    /// so the category sync and recount run once at the end. customProfiles grows with every
    /// registered profile and is passed whole to each rebuilt engine. operation is the cancellation
    /// source of the running operation only.
    /// </summary>
    ICleanerEngine engine; CleanerScan? scan; BrowserProfileInfo? selectedBrowserProfile; readonly List<BrowserProfileInfo> customProfiles=new();CancellationTokenSource? operation; Task? currentTask; bool busy,detailsVisible,historyVisible,selectingBatch;int selectedCount,eligibleCount;long selectedBytes,eligibleBytes,observedBytes;ApprovedPilotReceipt receipt;string status="Aucune analyse · lancement manuel",error="",filter="Tous les profils",resultText="Aucune suppression exécutée.";
    /// <summary>
    /// The receipt source depends on IsDevelopment: development builds read a validated pilot
    /// receipt, other installs get an empty NotApplicable receipt. ReloadHistory repeats this
    /// choice with its own summary text.
    /// </summary>
    public CleanerViewModel(ICleanerEngine engine){this.engine=engine;receipt=ShieldStorageLocations.IsDevelopment?CleanerPilotReceipt.ReadValidated():new("NotApplicable","Historique utilisateur conservé localement. Aucun pilote de développement chargé dans cette installation.",Array.Empty<CleanerHistoryEntry>());Categories=new();Files=new CleanerRows<CleanerFileRow>();VisibleFiles=new CleanerRows<CleanerFileRow>();Profiles=new(){"Tous les profils"};History=new CleanerRows<CleanerHistoryEntry>();Exclusions=new CleanerRows<CleanerExclusionRow>();SpaceItems=new();RecycleItems=new();BrowserProfileChoices=new();Results=new();
        LargeSummary="Choisissez un dossier précis. Lecture seule, aucun effacement. Les volumes les plus remplis figurent dans HEALTH.";RecycleSummary="Non analysée. Sélection Shell séparée sur C:, avec confirmation spécifique ; aucun vidage global.";}
    public ObservableCollection<CleanerCategoryRow>Categories{get;} public ObservableCollection<CleanerFileRow>Files{get;} public ObservableCollection<CleanerFileRow>VisibleFiles{get;}
    public ObservableCollection<string>Profiles{get;} public ObservableCollection<CleanerHistoryEntry>History{get;}
    public ObservableCollection<CleanerExclusionRow>Exclusions{get;}
    public ObservableCollection<LargeSpaceItem>SpaceItems{get;}
    public ObservableCollection<RecyclePreview>RecycleItems{get;}
    public ObservableCollection<BrowserProfileInfo>BrowserProfileChoices{get;}
    public ObservableCollection<CleanerItemResult>Results{get;}
    /// <summary>
    /// The setter raises notifications for the three properties derived from the profile, so guide
    /// buttons and texts refresh when the choice changes.
    /// </summary>
    public BrowserProfileInfo? SelectedBrowserProfile{get=>selectedBrowserProfile;set{selectedBrowserProfile=value;Changed(nameof(SelectedBrowserProfile));Changed(nameof(CanGuide));Changed(nameof(GuideDisabledReason));Changed(nameof(BrowserCapabilitySummary));}}
    public bool CanGuide=>!busy&&selectedBrowserProfile is not null&&BrowserGuidance.IsGuidableProfile(selectedBrowserProfile);
    /// <summary>
    /// Checks run in a fixed order (busy, guidable profile, missing profile, otherwise technical or
    /// guest profile); an empty string means guidance is allowed.
    /// </summary>
    public string GuideDisabledReason=>busy?"Opération en cours.":selectedBrowserProfile is not null&&BrowserGuidance.IsGuidableProfile(selectedBrowserProfile)?"":selectedBrowserProfile is null?"Choisissez un navigateur et son profil ; aucun nettoyage automatique.":"Profil technique ou invité : analyse seule ; guidage réservé aux profils utilisateur.";
    public string BrowserCapabilitySummary=>selectedBrowserProfile is null?"Analyse et guidage disponibles selon les profils détectés. Caches reconnus : sélection exacte, navigateur fermé et confirmation requise.":$"{selectedBrowserProfile.Browser} · analyse et guidage externe. Caches reconnus nettoyables après fermeture du navigateur et confirmation exacte. Cookies : connecteur séparé, installation et validation requises ; mots de passe et stockages persistants exclus.";
    public string ApprovedPilotSummary=>receipt.Summary;
    public bool CanClean=>ExecutionAvailable&&CanPreview;
    /// <summary>
    /// Busy is checked first, then engine capability, then selection; an empty string means
    /// CanClean is true.
    /// </summary>
    public string CleanDisabledReason=>busy?"Opération en cours.":ExecutionAvailable?CanPreview?"":"Analyse terminée et sélection admissible requises.":"Action indisponible ; prévisualisation du manifeste disponible.";
    public string Observed=>scan is null?"Non analysé":Size(observedBytes);
    public string ExclusionSummary=>scan is null?"Les exclusions seront expliquées après analyse.":$"{Exclusions.Sum(x=>x.Count):N0} éléments conservés · {Exclusions.Count} motifs. Consultez les motifs et les détails.";
    public string AccessSummary=>scan is null?"Accès non testés":$"{scan.Categories.Sum(x=>x.Inaccessible):N0} accès indisponibles · {eligibleCount:N0} candidats confirmés";
    public FirstPilotProposal? Pilot{get; private set;}
    /// <summary>
    /// Lists the pilot root, then one line per file with its byte count, then the detail text.
    /// </summary>
    public string PilotSummary{get{var p=Pilot;return p is null?"Aucun pilote activé. Préparez une proposition sans création sur C:.":$"{p.Root}\n{string.Join("\n",p.Files.Select(x=>$"{x.Name} · {x.Bytes} octets"))}\n{p.Detail}";}}
    /// <summary>
    /// Lets internal callers await the most recently started operation, or finish at once if none
    /// has started.
    /// </summary>
    internal Task WhenIdle=>currentTask??Task.CompletedTask;internal ICleanerEngine Engine=>engine;
    public CleanerScan? Scan=>scan; public bool IsBusy=>busy; public bool CanAnalyze=>!busy; public bool CanPreview=>!busy&&selectedCount>0;
    public bool ExecutionAvailable=>engine.ScopedExecutionAvailable;
    public string ExecutionNotice=>ExecutionNoticeCore;
    string ExecutionNoticeCore=>ExecutionAvailable?"MANIFESTE EXACT · sélection et confirmation séparée obligatoires. Aucune autorisation générale.":"Nettoyage indisponible dans cette session.";
    public CleanerTrialStatus TrialStatus=>trialStatus;
    public bool CanRefreshTrial=>!busy&&trialCheck is null;
    public string TrialConnectionNotice=>LocalText.Get("TrialUxConnection");
    public string TrialRefreshLabel=>LocalText.Get(trialCheck is null?"TrialUxRefresh":"TrialUxChecking");
    /// <summary>
    /// When a check is already running or the screen is busy, the call returns the pending check
    /// task (or a completed one) instead of starting a second check.
    /// </summary>
    public Task RefreshTrialAsync(){if(!CanRefreshTrial)return trialCheckTask??Task.CompletedTask;trialCheck=new();Changed(null);return trialCheckTask=RefreshTrialCoreAsync(trialCheck.Token);}
    /// <summary>
    /// Status is set to Unknown before the request, so the screen never shows a stale state while
    /// waiting. Any listed failure, cancellation included, leaves it Unknown. The finally block
    /// frees the token so CanRefreshTrial becomes true again.
    /// </summary>
    async Task RefreshTrialCoreAsync(CancellationToken token){trialStatus=CleanerTrialStatus.Unknown;Changed(nameof(TrialStatus));try{trialStatus=await CleanerTrialStatus.RefreshAsync(token);}catch(Exception e) when(e is IOException or UnauthorizedAccessException or InvalidOperationException or OperationCanceledException or HttpRequestException or System.Text.Json.JsonException or FormatException){trialStatus=CleanerTrialStatus.Unknown;}finally{trialCheck?.Dispose();trialCheck=null;Changed(null);}}
    CleanerTrialStatus trialStatus=CleanerTrialStatus.Unknown;CancellationTokenSource? trialCheck;Task? trialCheckTask;bool trialExecution;
    /// <summary>
    /// A PAID status is kept only until ConfirmedUntil and never replaced from the local display
    /// state. Otherwise the local state is adopted only during an execution, with no check running
    /// and a known status. Only the four listed progress states are copied.
    /// </summary>
    internal void RefreshTrialExecutionDisplay(){if(trialStatus.State=="PAID"){if(trialStatus.ConfirmedUntil<=DateTimeOffset.UtcNow){trialStatus=CleanerTrialStatus.Unknown;Changed(nameof(TrialStatus));}return;}if(!trialExecution||trialCheck is not null||trialStatus.State=="UNKNOWN")return;var current=HubFreeTrial.ReadDisplayState();if(current?.State is "RESERVED" or "IN_PROGRESS" or "RECONCILIATION_REQUIRED" or "USED"){trialStatus=CleanerTrialStatus.From(current,null,null);Changed(nameof(TrialStatus));}}
    public string Status=>status; public string Error=>error;
    public string Estimate=>scan is null?"Non analysé":Size(eligibleBytes);
    public string Selection=>$"{selectedCount:N0} éléments · {Size(selectedBytes)}";
    public string Examined=>scan is null?"—":$"{scan.Categories.Sum(x=>x.Examined):N0}";
    public string LastScan=>scan?.At.ToLocalTime().ToString("dd/MM/yyyy HH:mm:ss")??"Jamais";
    /// <summary>
    /// Counts categories whose status marks them as not analysed, partial, limited or canceled.
    /// </summary>
    public string Limits=>scan is null?"Temporaires : provenance démontrée et rétention requises. Caches natifs reconnus : navigateur fermé, sélection exacte et revalidation ; cookies séparés.":$"{scan.Categories.Count(x=>x.Status is "Non analysé" or "Partiel" or "Limite atteinte" or "Annulé")} zones absentes, partielles ou interrompues · {eligibleCount:N0} candidats. Les octets de cache observés ne sont pas une promesse d'espace récupérable.";
    /// <summary>
    /// When WorkCost is null, the two engine figures are interpolated as empty text.
    /// </summary>
    public string ScanCost=>scan is null?"Analyse manuelle, limitée et annulable.":$"Durée {scan.Seconds:0.00} s · CPU propre du processus {scan.CpuMilliseconds:0} ms · moteur seul {scan.WorkCost?.ThreadCpuMilliseconds:0} ms · CPU global du PC {scan.WorkCost?.GlobalCpuPercent:0.0} % · RAM {Size(scan.WorkingSetBytes)}. Aucun auxiliaire CLEANER.";
    public string ResultText=>resultText;public bool DetailsVisible{get=>detailsVisible;set{detailsVisible=value;Changed(nameof(DetailsVisible));}}
    public bool HistoryVisible{get=>historyVisible;set{historyVisible=value;Changed(nameof(HistoryVisible));}}
    public string ProfileFilter{get=>filter;set{filter=value;ApplyFilter();Changed(nameof(ProfileFilter));}}
    public LargeSpaceReport? StorageReport{get; private set;}public bool CanPrepareStorage=>!busy;
    public string LargeSummary{get;private set;}public string RecycleSummary{get;private set;}
    /// <summary>
    /// Null gives the "not confirmed" text; negative values are clamped, so Size(-5) formats as 0
    /// bytes.
    /// </summary>
    public static string Size(long? bytes){return bytes is null?"Taille non confirmée":MetricMath.Size((ulong)Math.Max(bytes.Value,0));}
    /// <summary>
    /// Sets the status and busy flag together and notifies with a null name, the
    /// INotifyPropertyChanged convention for all properties.
    /// </summary>
    void SetState(string message,bool active){status=message;busy=active;Changed(null);}
    /// <summary>
    /// The old scan is dropped and every counter zeroed before the engine call, so a failed or
    /// canceled scan leaves an empty screen rather than stale rows. Progress&lt;T&gt; posts its
    /// reports to the context captured here, so status updates reach the UI thread.
    /// </summary>
    public Task AnalyzeAsync()=>Start(async token=>{error="";SetState("Analyse en cours…",true);foreach(CleanerFileRow row in Files)row.PropertyChanged-=SelectionChanged;Files.Clear();VisibleFiles.Clear();Exclusions.Clear();Categories.Clear();Profiles.Clear();Profiles.Add("Tous les profils");scan=null;selectedCount=eligibleCount=0;selectedBytes=eligibleBytes=observedBytes=0;var progress=new Progress<CleanerProgress>(p=>{status=$"{p.Activity} · {p.Examined:N0} entrées";Changed(nameof(Status));});scan=await engine.ScanAsync(progress,token);AdoptScan(scan);});
    /// <summary>
    /// Public so a scan produced elsewhere can be shown. Handlers are detached before the rows are
    /// cleared so old rows no longer drive selection counts.
    /// </summary>
    public void AdoptScan(CleanerScan result){foreach(CleanerFileRow row in Files)row.PropertyChanged-=SelectionChanged;Files.Clear();VisibleFiles.Clear();Categories.Clear();Profiles.Clear();Profiles.Add("Tous les profils");scan=result;selectedCount=0;selectedBytes=0;
        CleanerFileRow[] rows=scan.Items.Select(item=>new CleanerFileRow(item)).ToArray();foreach(CleanerFileRow row in rows)row.PropertyChanged+=SelectionChanged;((CleanerRows<CleanerFileRow>)Files).Replace(rows);
        // Eligible totals count only selectable rows, with unknown sizes counted as zero; observed
        // bytes come from the category totals, not the rows.
        eligibleCount=rows.Count(x=>x.CanSelect);eligibleBytes=rows.Where(x=>x.CanSelect).Sum(x=>x.Item.Bytes??0);observedBytes=scan.Categories.Sum(x=>x.ObservedBytes??0);
        ((CleanerRows<CleanerExclusionRow>)Exclusions).Replace(scan.Items.Where(x=>!x.CanDelete).GroupBy(x=>x.Reason).Select(group=>new CleanerExclusionRow(group.Key,group.Count(),group.Sum(x=>x.Bytes??0))).OrderByDescending(x=>x.Count));
        foreach(CleanerCategoryResult category in scan.Categories)Categories.Add(new CleanerCategoryRow(category,SelectCategory));
        BrowserProfileChoices.Clear();foreach(BrowserProfileInfo choice in scan.BrowserProfiles)BrowserProfileChoices.Add(choice);
        // Goes through the setter so the guide properties are re-notified for the new scan.
        SelectedBrowserProfile=null;
        // Empty profile names are skipped. The filter field is reset directly, skipping the
        // setter, and ApplyFilter then rebuilds the visible list.
        foreach(string profile in scan.Items.Select(x=>x.Profile).Where(x=>x.Length>0).Distinct())Profiles.Add(profile);filter="Tous les profils";ApplyFilter();
        status=scan.Complete?"Analyse terminée · consulter les limites":"Analyse partielle · consulter les zones indisponibles et les limites";ReloadHistory();Changed(null);}
    /// <summary>
    /// Changes every row of the category under selectingBatch, then syncs the categories and
    /// recounts once.
    /// </summary>
    void SelectCategory(CleanerCategoryResult category,bool value){selectingBatch=true;foreach(CleanerFileRow row in Files.Where(x=>InCategory(x,category)))row.Selected=value;selectingBatch=false;SyncCategories();RecountSelection();Changed(null);}
    /// <summary>
    /// Only changes to the Selected property count, and only outside batch updates.
    /// </summary>
    void SelectionChanged(object? sender,PropertyChangedEventArgs e){if(!selectingBatch&&e.PropertyName==nameof(CleanerFileRow.Selected)){SyncCategories();RecountSelection();Changed(null);}}
    /// <summary>
    /// The trailing separator is normalised so C:\Temp and C:\Temp\ both match C:\Temp\a.tmp, but
    /// not C:\Temp2\a.tmp. The comparison ignores case.
    /// </summary>
    static bool InCategory(CleanerFileRow row,CleanerCategoryResult category)=>row.Item.Category==category.Category&&row.Path.StartsWith(category.Location.TrimEnd('\\')+"\\",StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// A category shows as checked only if it is selectable and all its selectable rows are
    /// selected. All() is true on an empty sequence, so a selectable category with no selectable
    /// rows shows as checked.
    /// </summary>
    void SyncCategories(){foreach(CleanerCategoryRow category in Categories)category.Sync(category.CanSelect&&Files.Where(x=>x.CanSelect&&InCategory(x,category.Result)).All(x=>x.Selected));}
    /// <summary>
    /// Profile matching is exact; the placeholder "Tous les profils" shows all rows.
    /// </summary>
    void ApplyFilter()=>((CleanerRows<CleanerFileRow>)VisibleFiles).Replace(Files.Where(x=>filter=="Tous les profils"||x.Profile==filter));
    void RecountSelection(){var selected=Files.Where(x=>x.Selected).ToArray();selectedCount=selected.Length;selectedBytes=selected.Sum(x=>x.Item.Bytes??0);}
    /// <summary>
    /// Takes its ids from Files, not VisibleFiles, so selected rows hidden by the profile filter
    /// are still part of the plan.
    /// </summary>
    public CleanerPlan PrepareSelection(){if(busy||scan is null)throw new InvalidOperationException("Analyse terminée requise.");return engine.Prepare(scan.Id,Files.Where(x=>x.Selected).Select(x=>x.Item.Id).ToArray());}
    /// <summary>
    /// trialExecution marks this run so Run's finally block refreshes the trial status afterwards.
    /// </summary>
    public Task ExecuteAsync(CleanerPlan plan,bool consent,SelectedRecycleCleaner? recycleCleaner=null,RecycleSelection? recycle=null,bool recycleConsent=false)=>Start(async token=>{trialExecution=true;
        SetState("Revalidation et nettoyage de la sélection confirmée…",true);
        TrialCleaningResult outcome=await HubFreeTrial.ExecuteAsync(engine,plan,consent,new Progress<int>(count=>{status=$"Traitement {count:N0}/{plan.Items.Count:N0}";Changed(nameof(Status));}),token,recycleCleaner,recycle,recycleConsent);
        // A PAID outcome keeps the current status; any other outcome reloads the locally stored
        // trial state.
        trialStatus=outcome.TrialState=="PAID"?trialStatus:CleanerTrialStatus.From(HubFreeTrial.ReadDisplayState(),null,null);Changed(nameof(TrialStatus));
        // Skipped, NotFound and Changed are counted together as ignored; only the first eight item
        // results are listed in the text.
        CleanerRun report=outcome.Run;resultText=$"{report.Status} · {report.Results.Count(x=>x.Outcome==CleanOutcome.Deleted)} supprimés · {report.Results.Count(x=>x.Outcome is CleanOutcome.Skipped or CleanOutcome.NotFound or CleanOutcome.Changed)} ignorés · {report.Results.Count(x=>x.Outcome==CleanOutcome.Refused)} refusés · {report.Results.Count(x=>x.Outcome==CleanOutcome.Failed)} échecs · {report.Results.Count(x=>x.Outcome==CleanOutcome.Canceled)} annulés.\nDurée du traitement : {report.Seconds:0.00} s. Octets logiques supprimés : {Size(report.DeletedLogicalBytes)}. Variation libre observée : {(report.ObservedFreeSpaceChange is long delta?$"{delta:N0} octets":"non confirmée")} ; elle peut inclure d'autres activités.\n"+string.Join("\n",report.Results.Take(8).Select(x=>$"{x.Outcome} · {x.Path} · {x.Detail}"));
        // Selections are cleared under selectingBatch so the handlers don't fire per row, then the
        // counts are reset once.
        status=report.Status;Results.Clear();foreach(CleanerItemResult result in report.Results)Results.Add(result);selectingBatch=true;foreach(CleanerFileRow row in Files)row.Selected=false;selectingBatch=false;RecountSelection();
        // The scan is discarded after execution, so PrepareSelection throws until a new analysis
        // runs.
        foreach(CleanerFileRow row in Files)row.PropertyChanged-=SelectionChanged;Files.Clear();VisibleFiles.Clear();Exclusions.Clear();Categories.Clear();scan=null;eligibleCount=0;eligibleBytes=observedBytes=0;ReloadHistory();});
    /// <summary>
    /// Read only: the largest folders and files come first, then one row per verified duplicate
    /// copy, each added with a false flag.
    /// </summary>
    public Task AnalyzeLargeAsync(string folder)=>Start(async token=>{SetState("Analyse du dossier choisi…",true);StorageReport=null;SpaceItems.Clear();var progress=new Progress<CleanerProgress>(p=>{status=$"{p.Examined:N0} fichiers · {Size(p.MetadataBytes)}";Changed(nameof(Status));});LargeSpaceReport report=await StorageFolderAnalyzer.AnalyzeAsync(folder,progress,token);StorageReport=report;Changed(nameof(CanPrepareStorage));foreach(LargeSpaceItem item in report.LargestFolders.Concat(report.LargestFiles))SpaceItems.Add(item);foreach(DuplicateCopy copy in report.Duplicates.SelectMany(x=>x.Copies))SpaceItems.Add(new LargeSpaceItem("Doublon exact vérifié · "+copy.Path,copy.Bytes,false));LargeSummary=$"{report.Root}\n{report.Files:N0} fichiers · {Size(report.Bytes)} · {(report.Complete?"parcours terminé":"parcours partiel")} · {report.Inaccessible} inaccessibles · {report.Seconds:0.00} s.\n{report.Detail}\nTypes : {string.Join(" ; ",report.Types.Select(x=>$"{x.Extension} : {x.Files} fichiers / {Size(x.Bytes)}"))}\n{report.Duplicates.Count} groupes de copies exactes vérifiées (SHA-256 + octets + identité). Vérification {(report.DuplicateCheckComplete?"terminée":"partielle")} ; aucune suppression proposée automatiquement.";status="Analyse du dossier terminée · lecture seule";Changed(nameof(LargeSummary));});
    /// <summary>
    /// An unknown item count is shown as text instead of a number.
    /// </summary>
    public Task AnalyzeRecycleAsync()=>Start(async token=>{SetState("Lecture Shell de la corbeille…",true);RecycleItems.Clear();RecycleReport report=await RecycleBinReader.ReadAsync(token);foreach(RecyclePreview item in report.Preview)RecycleItems.Add(item);RecycleSummary=$"{report.Status} · {report.Items?.ToString("N0")??"Nombre non confirmé"} éléments · {Size(report.Bytes)}\n{report.Detail}";status=report.Status;Changed(nameof(RecycleSummary));});
    /// <summary>
    /// Returns a completed task without running anything when busy, so callers can't tell a skipped
    /// call from a finished one.
    /// </summary>
    Task Start(Func<CancellationToken,Task> action){if(busy)return Task.CompletedTask;operation=new();busy=true;Changed(null);return currentTask=Run(action,operation.Token);}
    /// <summary>
    /// Cancellation and the listed I/O, access, state and Win32 errors are turned into status text;
    /// any other exception still fails the returned task after the finally block.
    /// </summary>
    async Task Run(Func<CancellationToken,Task> action,CancellationToken token)
    {
        try
        {
            await action(token);
        }
        catch(OperationCanceledException)
        {
            // A cancel clears any earlier error so only the canceled status remains.
            status="Annulé · aucune nouvelle opération";
            error="";
        }
        catch(Exception caught) when(caught is IOException or UnauthorizedAccessException or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            error="Opération interrompue : "+caught.Message;
            status="Erreur · aucun succès présumé";
        }
        finally
        {
            // trialExecution is read before it is reset. busy is cleared before the refresh
            // because RefreshTrialAsync does nothing while CanRefreshTrial is false.
            bool wasExecution=trialExecution;trialExecution=false;busy=false;operation?.Dispose();operation=null;Changed(null);
            if(wasExecution)await RefreshTrialAsync();
        }
    }
    /// <summary>
    /// Cancels only the main operation; a running trial check keeps its own token.
    /// </summary>
    public void Cancel()=>operation?.Cancel();
    /// <summary>
    /// Cancels both tokens, then waits for both tasks so nothing is still running after shutdown.
    /// </summary>
    public async Task StopAsync(){Cancel();trialCheck?.Cancel();if(currentTask is not null)await currentTask;if(trialCheckTask is not null)await trialCheckTask;}
    public void ReloadHistory()
    {
        try
        {
            receipt=ShieldStorageLocations.IsDevelopment?CleanerPilotReceipt.ReadValidated():new("NotApplicable","Historique de cette installation utilisateur.",Array.Empty<CleanerHistoryEntry>());
            // Approved pilot entries are merged only for a live CleanerEngine without isolated
            // execution; the combined list is sorted newest first and capped at 100 rows.
            var local=engine.ReadHistory();var approved=engine is CleanerEngine live&&!live.IsolatedExecutionEnabled?receipt.Entries:Array.Empty<CleanerHistoryEntry>();var rows=local.Concat(approved).OrderByDescending(x=>x.At).Take(100);((CleanerRows<CleanerHistoryEntry>)History).Replace(rows);Changed(nameof(ApprovedPilotSummary));
        }
        catch(Exception caught) when(caught is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        {
            // A read failure keeps the current history rows and only reports the message.
            error="Historique indisponible : "+caught.Message;Changed(nameof(Error));
        }
    }
    public BrowserGuide PrepareBrowserGuide(bool cookies)
    {
        // Needs a profile chosen from a completed scan and an idle screen.
        if(busy||SelectedBrowserProfile is null)throw new InvalidOperationException("Choisir un navigateur et son profil après analyse.");
        return BrowserGuidance.Prepare(SelectedBrowserProfile,cookies?BrowserCleanupKind.Cookies:BrowserCleanupKind.Cache);
    }
    public void RecordGuide(BrowserGuide guide)
    {
        // Only a live CleanerEngine records the guide; other engines just reload history.
        try{if(engine is CleanerEngine live)live.RecordExternalGuide(guide);ReloadHistory();}
        catch(Exception caught) when(caught is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        {ReportError("Guidage ouvert, journal indisponible : "+caught.Message);}
    }
    public async Task RegisterProfileAsync(string browser,string path)
    {
        // Refused while busy or when the engine runs isolated execution.
        if(busy||engine is CleanerEngine{IsolatedExecutionEnabled:true})throw new InvalidOperationException("Ajout de profil réservé à l'analyse réelle en lecture seule.");
        customProfiles.Add(BrowserDiscovery.RegisterSelectedProfile(browser,path));
        // Rebuilds the engine with every profile registered so far, which replaces the instance
        // that Engine exposes.
        engine=CleanerEngine.ForLocalPC(Path.Combine(ShieldStorageLocations.DataRoot,"cleaner"),customProfiles);
        // Rescans at once, because the old scan doesn't know the new profile.
        await AnalyzeAsync();
    }
    /// <summary>
    /// Stores the planner's proposal and refreshes only its summary text.
    /// </summary>
    public void PreparePilot(){Pilot=FirstPilotPlanner.Prepare();Changed(nameof(PilotSummary));}
    /// <summary>
    /// Raises a notification for all bound properties.
    /// </summary>
    internal void NotifyAccess(){Changed(null);}
    /// <summary>
    /// Sets the error text without changing status or busy state.
    /// </summary>
    public void ReportError(string message){error=message;Changed(nameof(Error));}
}
