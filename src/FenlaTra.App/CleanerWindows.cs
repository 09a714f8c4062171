/*
 * Provides two modal dialogs that return DialogResult true only after an explicit consent tick.
 * CleanerConfirmationWindow lists a cleanup plan and can append a Recycle Bin selection picked in
 * SelectedRecycleWindow. Callers read RecycleCleaner and RecyclePlan after the dialog closes.
 * CleanerGuideWindow shows browser cleanup steps and copies the profile path or cache settings
 * address to the clipboard.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using FenlaTra.Core;
using FenlaTra.Windows;

namespace FenlaTra.App;

public partial class CleanerConfirmationWindow : Window
{
    /// <summary>
    /// When false, the window is read-only: adding recycle items, ticking consent and confirming
    /// are all blocked.
    /// </summary>
    private readonly bool executable;
    /// <summary>
    /// Kept so that each SetRecycle call rebuilds the list from the plan alone, replacing any
    /// earlier recycle rows instead of stacking them.
    /// </summary>
    private readonly CleanerPlan original;
    internal SelectedRecycleCleaner? RecycleCleaner { get; private set; }
    internal RecycleSelection? RecyclePlan { get; private set; }
    /// <summary>
    /// No separate recycle checkbox exists here; holding a selection counts as consent.
    /// </summary>
    internal bool RecycleConsent => RecyclePlan != null;
    internal void SetRecycle(SelectedRecycleCleaner cleaner, RecycleSelection plan)
    {
        RecycleCleaner = cleaner; RecyclePlan = plan;
        // Each recycle entry becomes a RecycleBin row. Its id goes through Guid.Parse, which
        // throws on a non-GUID id. A null plan leaves only the original items.
        Manifest.ItemsSource = original.Items.Concat(plan?.Items.Select(x => new CleanerItem(Guid.Parse(x.Id), CleanerCategory.RecycleBin, "Shell", x.ShellPath, x.Identity.Length, null, true, "Separate Shell consent", x.Identity)) ?? Array.Empty<CleanerItem>()).ToArray();
        RecycleSummary.Text = plan == null ? "" : string.Format(LocalText.Get("TrialRecycleSelected"), plan.Items.Count);
        // Clearing the tick forces the user to consent again to the changed list.
        Consent.IsChecked = false;
    }
    private void AddRecycleClick(object sender, RoutedEventArgs e)
    {
        var window = new SelectedRecycleWindow(true) { Owner = this };
        // A cancelled picker leaves any earlier selection untouched.
        if (window.ShowDialog() == true) SetRecycle(window.Cleaner, window.ApprovedSelection);
    }
    public CleanerConfirmationWindow(CleanerPlan plan, bool executable)
    {
        InitializeComponent(); this.executable = executable; original = plan;
        AddRecycle.IsEnabled = executable;
        Manifest.ItemsSource = plan.Items;
        Summary.Text = LocalText.Display($"{plan.Items.Count:N0} fichiers · {CleanerViewModel.Size(plan.EstimatedBytes)} estimés · analyse valable 15 minutes", false);
        GateNotice.Text = LocalText.Display(executable ? "Seuls les fichiers du manifeste affiché seront revalidés puis traités. Les caches pourront être reconstruits au prochain chargement ; aucun gain de vitesse garanti." : "Première utilisation réelle bloquée. Examinez cette liste puis demandez explicitement son autorisation dans le chat. Aucune suppression depuis cette version locale.", false) + "\n" + LocalText.Get("TrialBeforeExecution");
        Consent.IsEnabled = executable;
    }
    /// <summary>
    /// The null check covers the handler running before ConfirmButton is connected during
    /// initialisation.
    /// </summary>
    private void ConsentChanged(object sender, RoutedEventArgs e) { if (ConfirmButton != null) ConfirmButton.IsEnabled = executable && Consent.IsChecked == true; }
    /// <summary>
    /// Repeats both conditions so the dialog cannot succeed from an unexpectedly enabled button.
    /// </summary>
    private void ConfirmClick(object sender, RoutedEventArgs e) { if (executable && Consent.IsChecked == true) DialogResult = true; }
}
public partial class CleanerGuideWindow : Window
{
    private readonly BrowserGuide guide;
    public CleanerGuideWindow(BrowserGuide guide)
    {
        this.guide = guide; InitializeComponent();
        Heading.Text = LocalText.Display(guide.Heading, false); Steps.Text = LocalText.Display(guide.Steps, false);
        Warning.Text = LocalText.Display(guide.Warning, false); Protected.Text = LocalText.Display(guide.Protected, false);
        // The settings address is offered only for cache cleanup guides.
        CopyAddress.Visibility = guide.Kind == BrowserCleanupKind.Cache ? Visibility.Visible : Visibility.Collapsed;
    }
    private void CopyProfileClick(object sender, RoutedEventArgs e) => Copy(guide.Profile.ProfilePath);
    private void CopyAddressClick(object sender, RoutedEventArgs e) => Copy(BrowserGuidance.CacheSettingsAddress(guide.Profile.Browser));
    /// <summary>
    /// Clipboard.SetText throws ExternalException when the clipboard is unavailable; the status
    /// line reports this instead of letting the window fail.
    /// </summary>
    private void Copy(string value)
    {
        try { Clipboard.SetText(value); CopyStatus.Text = LocalText.Display("Copié. Vérifiez le profil dans le navigateur avant toute action.", false); }
        catch (ExternalException) { CopyStatus.Text = LocalText.Display("Presse-papiers indisponible. Le chemin et les étapes restent affichés.", false); }
    }
    /// <summary>
    /// Same early-call guard as in the confirmation window.
    /// </summary>
    private void ConsentChanged(object sender, RoutedEventArgs e) { if (ContinueButton != null) ContinueButton.IsEnabled = Consent.IsChecked == true; }
    private void ContinueClick(object sender, RoutedEventArgs e) { if (Consent.IsChecked == true) DialogResult = true; }
}
