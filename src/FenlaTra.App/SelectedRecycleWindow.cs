/*
 * Shows the eligible Recycle Bin targets returned by cleaner.ReadAsync as unchecked boxes, and
 * rebuilds a plan through cleaner.Prepare each time a box changes. The delete button works only
 * when a plan exists, the consent box is ticked and no run is in progress. In prepare-only mode a
 * click returns the plan as ApprovedSelection. Otherwise the click runs the deletion, counts the
 * outcomes, logs the confirmation and the result as JSON and shows a summary. While busy, the
 * window refuses to close.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using FenlaTra.Core;
using FenlaTra.Windows;

namespace FenlaTra.App;
internal sealed class SelectedRecycleWindow:Window {
 private readonly SelectedRecycleCleaner cleaner=new(); private readonly StackPanel panel=new() {
  Margin=new(24)}; private readonly TextBlock status=new() {
   Text=LocalText.Display("Lecture de l'aperçu Shell…"), TextWrapping=TextWrapping.Wrap}; private readonly CheckBox consent=
 new() {
  Content=LocalText.Display("Je confirme la suppression définitive des seuls éléments cochés"), IsChecked=false}; private readonly Button execute=new() {
   Content=LocalText.Display("SUPPRIMER CETTE SÉLECTION"), IsEnabled=false,Margin=new(0,16,0,0)};
 /// <summary>
 /// rows ties each checkbox to its target; plan is null whenever nothing is ticked.
 /// </summary>
 private readonly Dictionary<CheckBox,RecycleTarget>rows=new();private RecycleSelection? plan;private bool busy; internal RecycleSelection? ApprovedSelection{get;private set;} internal SelectedRecycleCleaner Cleaner=>cleaner;
 internal SelectedRecycleWindow(bool prepareOnly=false) {
  Title=LocalText.Display("TRINITY · sélection corbeille");Width=780;Height=600;
  WindowStartupLocation=WindowStartupLocation.CenterOwner;Background=(Application.Current.FindResource("Background") as System.Windows.Media.Brush)!;Foreground=(Application.Current.FindResource("Text") as System.Windows.Media.Brush)!;
  panel.Children.Add(new TextBlock{Text=LocalText.Display("Corbeille · fichiers temporaires pris en charge"),FontSize=22});
  panel.Children.Add(new TextBlock{Text=LocalText.Display("Aperçu limité à 100 éléments Shell du volume C:. Seuls .tmp, .cache et .log admissibles sont proposés. Documents, photos, dossiers, sauvegardes et projets restent exclus. Les nouveaux éléments ne sont pas ajoutés à la sélection."),TextWrapping=TextWrapping.Wrap,Margin=new(0,12,0,12)});
  panel.Children.Add(new TextBlock{Text=LocalText.Get("TrialBeforeExecution"),TextWrapping=TextWrapping.Wrap,Margin=new(0,0,0,8)});panel.Children.Add(status);
  // The consent, execute and close controls are added only after a successful read, so a failed
  // preview leaves nothing to execute.
  Content=new ScrollViewer{Content=panel,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};Loaded+=async(_,_)=>
  {try{var targets=await cleaner.ReadAsync(CancellationToken.None);foreach(RecycleTarget target in targets) {
      CheckBox cb=new() {
       Content=LocalText.Display($"{target.Name} · {CleanerViewModel.Size(target.Identity.Length)}\n{target.OriginalFolder}"),
       IsChecked=false,Margin=new(0,8,0,8)};rows.Add(cb,target);panel.Children.Add(cb);cb.Checked+=(_,_)=>Update();cb.Unchecked+=(_,_)=>Update();
     }
   // Nothing is pre-ticked, so the first plan only appears after a user checks a row.
   status.Text=LocalText.Display($"{targets.Count} éléments admissibles ; aucune sélection par défaut.");
   panel.Children.Add(consent);panel.Children.Add(execute);var close=new Button {
    Content=LocalText.Display("FERMER"),Margin=new(0,8,0,0)};close.Click+=(_,_)=>Close();panel.Children.Add(close);
 } catch(Exception exception)when(exception is IOException or InvalidOperationException or System.Runtime.InteropServices.COMException) {
  status.Text=LocalText.Display($"Aperçu non confirmé : {exception.Message}");
 }
};
  if(prepareOnly)execute.Content=LocalText.Get("TrialAddRecycle");
  consent.Checked+=(_,_)=>Ready();consent.Unchecked+=(_,_)=>Ready();execute.Click+=async(_,_)=>
  {if(plan is null||!execute.IsEnabled)return;busy=true;Ready();foreach(var cb in rows.Keys)cb.IsEnabled=false;consent.IsEnabled=false;
   try {
       // busy is cleared before DialogResult closes the window, otherwise the Closing handler
       // would cancel that close.
       if(prepareOnly){ApprovedSelection=plan;busy=false;DialogResult=true;return;}
       var approved=plan;Log(new { Event="RECYCLE_CONFIRMED",Time=DateTimeOffset.UtcNow,approved});
       // Skipped and NotFound both count as skipped; for example outcomes Deleted, Failed,
       // NotFound give 1 deleted, 1 failed, 1 skipped.
       var run=(await HubFreeTrial.ExecuteRecycleAsync(cleaner,approved,true,CancellationToken.None)).Run;var result=new RecycleSelectionResult(approved.Id,run.Results.Count(x=>x.Outcome==FenlaTra.Core.CleanOutcome.Deleted),run.Results.Count(x=>x.Outcome==FenlaTra.Core.CleanOutcome.Failed),run.Results.Count(x=>x.Outcome is FenlaTra.Core.CleanOutcome.Skipped or FenlaTra.Core.CleanOutcome.NotFound),run.DeletedLogicalBytes,run.Results.Select(x=>x.Detail).ToArray());Log(new { Event="RECYCLE_RESULT",Time=DateTimeOffset.UtcNow,result});status.Text=LocalText.Display($"{result.Deleted} éléments supprimés et vérifiés · {result.Failed} échecs · {result.Skipped} ignorés\n"+string.Join("\n",result.Details));
  } catch(Exception exception)when(exception is IOException or InvalidOperationException or System.Runtime.InteropServices.COMException) {
   // Whether the run succeeds or throws, the plan is then discarded, so another run needs a new
   // selection and consent.
   status.Text=LocalText.Display("Résultat non entièrement confirmé : "+exception.Message);
  } finally{plan=null;busy=false;Ready();}
 };
  // Blocks closing while a deletion is running.
  Closing+=(_,e)=>{if(busy)e.Cancel=true;};
 }

 private void Update() {
  // Any selection change clears consent, whose Unchecked handler disables execution, so each new
  // selection must be confirmed again.
  consent.IsChecked=false;
  var ids=rows.Where(x=>x.Key.IsChecked==true).Select(x=>x.Value.Id).ToArray();
  // An empty selection yields no plan instead of an empty one.
  plan=ids.Length==0?null:cleaner.Prepare(ids);Ready();
 }
 /// <summary>
 /// All three conditions must hold together for the button to be enabled.
 /// </summary>
 private void Ready()=>execute.IsEnabled=!busy&&plan is not null&&consent.IsChecked==true;
 private static void Log(object entry) {
  // Each entry goes to its own file with a fresh GUID name, in a recycle folder created on demand.
  string folder=Path.Combine(ShieldStorageLocations.DataRoot,"recycle");Directory.CreateDirectory(folder);
  ShieldStorageLocations.WriteVerifiedText(Path.Combine(folder,Guid.NewGuid().ToString("N")+".json"),JsonSerializer.Serialize(entry));
 }
}
