/*
 * Forwards this WPF panel's button clicks to a CleanerViewModel taken from its DataContext,
 * opening folder pickers, confirmation, guide and recycle windows where a step needs the user's
 * choice first. A one-second timer runs while the panel is visible and asks the view model to
 * refresh its trial execution display, and each time the panel is loaded or shown visible the
 * trial state is also reloaded. Most handlers catch InvalidOperationException and pass the message
 * to ReportError. The row classes at the end wrap core results for data binding.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Win32;
using FenlaTra.Core;
namespace FenlaTra.App;
public partial class CleanerPanel : UserControl
{
    /// <summary>
    /// Started on load or show and stopped on hide or unload, so it does not keep ticking for a
    /// hidden panel.
    /// </summary>
    private readonly DispatcherTimer trialTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    public CleanerPanel()
    {
        InitializeComponent();
        // The as-cast with null propagation makes a tick do nothing when DataContext is not a
        // CleanerViewModel.
        trialTimer.Tick += (_, _) => (DataContext as CleanerViewModel)?.RefreshTrialExecutionDisplay();
        Loaded += async (_, _) => { if (IsVisible && DataContext is CleanerViewModel vm) { trialTimer.Start(); await vm.RefreshTrialAsync(); } };
        // Loading a hidden panel starts nothing, and any change that leaves it hidden stops the
        // timer.
        IsVisibleChanged += async (_, _) => { if (IsVisible && DataContext is CleanerViewModel vm) { trialTimer.Start(); await vm.RefreshTrialAsync(); } else trialTimer.Stop(); };
        Unloaded += (_, _) => trialTimer.Stop();
    }
    private async void TrialRefreshClick(object sender, RoutedEventArgs e) => await VM.RefreshTrialAsync();
    /// <summary>
    /// Hard cast, unlike the timer handlers' as-cast: any other DataContext makes it throw
    /// InvalidCastException.
    /// </summary>
    internal CleanerViewModel VM => (CleanerViewModel)DataContext;
    private async void AnalyzeClick(object sender, RoutedEventArgs e) => await VM.AnalyzeAsync();
    private void CancelClick(object sender, RoutedEventArgs e) => VM.Cancel();
    private void DetailsClick(object sender, RoutedEventArgs e) => VM.DetailsVisible = !VM.DetailsVisible;
    private void HistoryClick(object sender, RoutedEventArgs e) { VM.ReloadHistory(); VM.HistoryVisible = !VM.HistoryVisible; }
    private async void CleanClick(object sender, RoutedEventArgs e)
    {
        try
        {
            // The disabled reason becomes the exception message, so it reaches ReportError through
            // the same catch as failures from PrepareSelection.
            if (!VM.CanClean) throw new InvalidOperationException(VM.CleanDisabledReason);
            var plan = VM.PrepareSelection(); var w = new CleanerConfirmationWindow(plan, VM.ExecutionAvailable) { Owner = Window.GetWindow(this) };
            // The plan shown in the dialog is the same object executed; IsChecked is nullable, so
            // only an explicit check counts as consent.
            if (w.ShowDialog() == true) await VM.ExecuteAsync(plan, w.Consent.IsChecked == true, w.RecycleCleaner, w.RecyclePlan, w.RecycleConsent);
        }
        catch (InvalidOperationException error) { VM.ReportError(error.Message); }
    }
    private async void RecycleClick(object sender, RoutedEventArgs e) => await VM.AnalyzeRecycleAsync();
    private async void LargeClick(object sender, RoutedEventArgs e)
    {
        // Cancelling the folder dialog skips the analysis entirely.
        var d = new OpenFolderDialog { Title = LocalText.Display("Analyser ce dossier en lecture seule", false), Multiselect = false }; if (d.ShowDialog(Window.GetWindow(this)) == true) await VM.AnalyzeLargeAsync(d.FolderName);
    }
    private void PreviewClick(object sender, RoutedEventArgs e)
    {
        // Passing false for execution availability and ignoring the dialog result keeps this a
        // preview only.
        try { new CleanerConfirmationWindow(VM.PrepareSelection(), false) { Owner = Window.GetWindow(this) }.ShowDialog(); }
        catch (InvalidOperationException error) { VM.ReportError(error.Message); }
    }
    private void CookieCompanionClick(object sender, RoutedEventArgs e) => new CookieCompanionWindow { Owner = Window.GetWindow(this) }.ShowDialog();
    private void GuideClick(object sender, RoutedEventArgs e)
    {
        try
        {
            // Tag "Cookies" selects the cookie guide and any other string selects the other one; a
            // non-string Tag makes the cast throw.
            var g = VM.PrepareBrowserGuide((string)((Button)sender).Tag == "Cookies");
            // The guide is recorded only if the user accepts the window and its help destination
            // actually opened.
            var w = new CleanerGuideWindow(g) { Owner = Window.GetWindow(this) }; if (w.ShowDialog() == true && OpenOfficial(g.HelpUrl)) VM.RecordGuide(g);
        }
        catch (InvalidOperationException error) { VM.ReportError(error.Message); }
    }
    private async void RegisterProfileClick(object sender, RoutedEventArgs e)
    {
        var d = new OpenFolderDialog { Title = LocalText.Display("Profil sélectionné · analyse en lecture seule", false), Multiselect = false };
        if (d.ShowDialog(Window.GetWindow(this)) != true) return;
        // Only InvalidOperationException and IOException are reported; the button Tag names the
        // profile passed with the chosen folder.
        try { await VM.RegisterProfileAsync((string)((Button)sender).Tag, d.FolderName); } catch (Exception error) when (error is InvalidOperationException or IOException) { VM.ReportError(error.Message); }
    }
    private void RecyclePreviewClick(object sender, RoutedEventArgs e)
    {
        // Opens only when neither this view model nor the owning window's MainViewModel is busy; a
        // window without a MainViewModel counts as not busy.
        if (!VM.IsBusy && Window.GetWindow(this)?.DataContext is not MainViewModel { IsBusy: true }) new SelectedRecycleWindow(false) { Owner = Window.GetWindow(this) }.ShowDialog();
    }
    private void PilotClick(object sender, RoutedEventArgs e)
    {
        try { VM.PreparePilot(); }
        catch (InvalidOperationException error) { VM.ReportError(error.Message); }
    }
    private void BrowserHelpClick(object sender, RoutedEventArgs e)
    {
        // Each known tag maps to a fixed destination; any other tag, including null, throws before
        // anything is opened.
        var destination = ((Button)sender).Tag?.ToString() switch { "Chrome" => "https://support.google.com/chrome/answer/2392709?hl=fr&co=GENIE.Platform%3DDesktop", "Edge" => "https://support.microsoft.com/en-us/edge/view-and-delete-browser-history-in-microsoft-edge", "Firefox" => "https://support.mozilla.org/fr/kb/effacer-cookies-donnees-site-firefox", _ => throw new InvalidOperationException("Destination non autorisée.") };
        OpenOfficial(destination);
    }
    private void StorageClick(object sender, RoutedEventArgs e) => OpenOfficial("ms-settings:storagesense");
    /// <summary>
    /// Shell execution lets the system choose the handler for a web address or settings URI; a
    /// failure becomes a reported message and false, which GuideClick uses to skip recording.
    /// </summary>
    private bool OpenOfficial(string fixedDestination) { try { Process.Start(new ProcessStartInfo(fixedDestination) { UseShellExecute = true }); return true; } catch (Exception error) when (error is Win32Exception or InvalidOperationException) { VM.ReportError("Ouverture officielle indisponible : " + error.Message); return false; } }
}
/// <summary>
/// Replace swaps every item and raises one Reset plus Count and indexer notifications instead of
/// one event per item; CheckReentrancy blocks changes made from inside a CollectionChanged
/// notification, as the built-in mutators do.
/// </summary>
internal sealed class CleanerRows<T> : ObservableCollection<T> { internal void Replace(IEnumerable<T> values) { CheckReentrancy(); Items.Clear(); foreach (var v in values) Items.Add(v); OnPropertyChanged(new PropertyChangedEventArgs(nameof(Count))); OnPropertyChanged(new PropertyChangedEventArgs("Item[]")); OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset)); } }
/// <summary>
/// For example Count 1200 prints with culture digit grouping, and the byte total goes through
/// CleanerViewModel.Size.
/// </summary>
public sealed record CleanerExclusionRow(string Reason, int Count, long KnownBytes) { public string Summary => $"{Count:N0} éléments · {CleanerViewModel.Size(KnownBytes)} connus · {Reason}"; }
public sealed class CleanerFileRow : Observable
{
    private bool selected;
    public CleanerFileRow(CleanerItem item) { Item = item; }
    public CleanerItem Item { get; }
    /// <summary>
    /// Setting true on an item that cannot be deleted stores false, and Changed fires only when the
    /// stored value actually changes.
    /// </summary>
    public bool Selected { get => selected; set { var next = value && Item.CanDelete; if (selected == next) return; selected = next; Changed(nameof(Selected)); } }
    /// <summary>
    /// Modified shows local time to the minute, or a fallback text when the item has no date.
    /// </summary>
    public bool CanSelect => Item.CanDelete; public string Path => Item.Path; public string Profile => Item.Profile; public string Size => CleanerViewModel.Size(Item.Bytes); public string Modified => Item.Modified?.ToLocalTime().ToString("dd/MM/yyyy HH:mm") ?? "Date non confirmée"; public string Reason => Item.Reason;
}
public sealed class CleanerCategoryRow : Observable
{
    /// <summary>
    /// Callback that reports each user-driven selection change to the owner.
    /// </summary>
    private readonly Action<CleanerCategoryResult, bool> select;
    private bool selected;
    public CleanerCategoryRow(CleanerCategoryResult result, Action<CleanerCategoryResult, bool> select) { this.select = select; Result = result; }
    public CleanerCategoryResult Result { get; }
    /// <summary>
    /// Ignored entirely when nothing is eligible; otherwise the owner is told through select, and
    /// Changed fires even if the value did not change.
    /// </summary>
    public bool Selected { get => selected; set { if (!CanSelect) return; selected = value; select(Result, value); Changed(nameof(Selected)); } }
    /// <summary>
    /// Lets the owner set the state without calling select, so an update from the owner does not
    /// loop back into it.
    /// </summary>
    internal void Sync(bool value) { if (selected != value) { selected = value; Changed(nameof(Selected)); } }
    /// <summary>
    /// A category is selectable only when it has at least one eligible entry.
    /// </summary>
    public bool CanSelect => Result.Eligible > 0; public string Name => Result.Name; public string Status => Result.Status + " · " + Result.Risk; public string Location => Result.Location;
    public string Detail => Result.Detail; public string Numbers => $"{Result.Examined:N0} entrées · {CleanerViewModel.Size(Result.ObservedBytes)} observés · {Result.Eligible:N0} proposés ({CleanerViewModel.Size(Result.EligibleBytes)}) · {Result.Excluded:N0} exclus · {Result.Inaccessible:N0} inaccessibles";
}
