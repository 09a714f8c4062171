/*
 * Handles the maintenance panel's buttons and builds, in code, a confirmation dialog for selected
 * controlled actions. Analyze and Cancel pass straight to the view model taken from DataContext.
 * Preview checks CanPreview, then either opens RealMaintenanceWindow when the view model is not
 * controlled or lists the chosen fixture choices. Ticking or unticking those choices rebuilds a
 * plan, redraws the recap and resets the consents; the confirm button turns on only when every
 * consent the plan needs is ticked. MaintenanceChoice wraps one action and refuses selection of
 * unavailable ones.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using FenlaTra.Core;

namespace FenlaTra.App;

public partial class MaintenancePanel : UserControl
{
    public MaintenancePanel() => InitializeComponent();
    /// <summary>
    /// DataContext is cast on each access, so it must hold a MaintenanceViewModel before any button
    /// is clicked, or the cast throws.
    /// </summary>
    private MaintenanceViewModel VM => (MaintenanceViewModel)DataContext;
    private async void AnalyzeClick(object sender, RoutedEventArgs e) => await VM.AnalyzeAsync();
    private void CancelClick(object sender, RoutedEventArgs e) => VM.Cancel();
    private void PreviewClick(object sender, RoutedEventArgs e)
    {
        try
        {
            // A refused preview is raised with ActionReason as its message, so the catch at the
            // end shows it in a message box and no window opens.
            if (!VM.CanPreview) throw new System.InvalidOperationException(VM.ActionReason);
            if (!VM.IsControlled)
            {
                new RealMaintenanceWindow(VM) { Owner = Window.GetWindow(this) }.ShowDialog();
                return;
            }
            // Only choices that are ticked, available and whose action id begins with "fixture-"
            // (ordinal, case-sensitive) reach the dialog.
            var selectedChoices = VM.Choices.Where(x => x.Selected && x.Available && x.Action.Id.StartsWith("fixture-", System.StringComparison.Ordinal)).ToArray();
            var window = new Window { Owner = Window.GetWindow(this), Title = FenlaTra.Core.LocalText.Display("TRINITY · actions sélectionnées"), Width = 680, Height = 530, WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = (System.Windows.Media.Brush)FindResource("Background"), Foreground = (System.Windows.Media.Brush)FindResource("Text") };
            var panel = new StackPanel { Margin = new Thickness(24) };
            panel.Children.Add(new TextBlock { Text = FenlaTra.Core.LocalText.Display("Vérifier les actions choisies · test isolé"), FontSize = 24, Margin = new Thickness(0, 0, 0, 16) });
            // Maps each choice checkbox back to its choice so RefreshConsents can turn the ticked
            // boxes into action ids.
            var selected = new System.Collections.Generic.Dictionary<CheckBox, MaintenanceChoice>();
            ControlledActionPlan? plan = null;
            var recap = new TextBlock { Margin = new Thickness(0, 12, 0, 12), TextWrapping = TextWrapping.Wrap };
            var permanent = new CheckBox { Name = "ConsentPermanent", Content = FenlaTra.Core.LocalText.Display("Je confirme la suppression définitive des fichiers factices listés"), IsChecked = false };
            var cookies = new CheckBox { Name = "ConsentCookies", Content = FenlaTra.Core.LocalText.Display("Je confirme séparément les cookies factices (déconnexion simulée)"), IsChecked = false };
            var recycle = new CheckBox { Name = "ConsentRecycle", Content = FenlaTra.Core.LocalText.Display("Je confirme séparément le vidage global du conteneur factice"), IsChecked = false };
            var startup = new CheckBox { Name = "ConsentStartup", Content = FenlaTra.Core.LocalText.Display("Je confirme les changements du démarrage factice, retour arrière disponible"), IsChecked = false };
            var execute = new Button { Name = "ConfirmSelectedActions", Content = FenlaTra.Core.LocalText.Display("CONFIRMER CE RÉCAPITULATIF"), IsEnabled = false, Margin = new Thickness(0, 12, 0, 0) };
            void UpdateExecuteEnabled()
            {
                // Each part of the plan adds its own consent: a Cleaner needs the permanent box,
                // cookies and recycle need their boxes, a Startup needs the startup box. A plan
                // with a Cleaner and cookies but no recycle or startup needs only two boxes.
                execute.IsEnabled = plan is not null
                    && (plan.Cleaner is null || permanent.IsChecked == true)
                    && (!plan.IncludesCookies || cookies.IsChecked == true)
                    && (!plan.IncludesRecycle || recycle.IsChecked == true)
                    && (plan.Startup is null || startup.IsChecked == true);
            }
            void RefreshConsents()
            {
                // Clearing every consent on each selection change means a confirmation given for
                // an earlier plan never carries over to a new one.
                foreach (var checkBox in new CheckBox[] { permanent, cookies, recycle, startup }) checkBox.IsChecked = false;
                var ids = selected.Where(x => x.Key.IsChecked == true).Select(x => x.Value.Action.Id).ToArray();
                // With nothing ticked the plan stays null, which hides all consents and keeps the
                // confirm button disabled.
                plan = ids.Length == 0 ? null : VM.PrepareControlledSelected(ids);
                // The recap lists cleaner items with their byte counts, the estimated total (0
                // without a Cleaner) and the startup changes; a missing part adds no item lines.
                recap.Text = FenlaTra.Core.LocalText.Display(plan is null ? "Aucune action sélectionnée." : string.Join("\n", plan.Cleaner?.Items.Select(x => $"• {x.Path} · {x.Bytes:N0} octets") ?? System.Array.Empty<string>()) + $"\nTotal estimé : {plan.Cleaner?.EstimatedBytes ?? 0:N0} octets logiques. Espace physique récupéré non garanti.\n" + string.Join("\n", plan.Startup?.Changes.Select(x => $"• {x.Name} : actif → désactivé (modèle isolé)") ?? System.Array.Empty<string>()) + "\nSuppression irréversible ; cookies et corbeille distincts. Aucune donnée personnelle, base navigateur ou corbeille Windows ciblée.");
                permanent.Visibility = plan?.Cleaner is null ? Visibility.Collapsed : Visibility.Visible;
                cookies.Visibility = plan?.IncludesCookies == true ? Visibility.Visible : Visibility.Collapsed;
                recycle.Visibility = plan?.IncludesRecycle == true ? Visibility.Visible : Visibility.Collapsed;
                startup.Visibility = plan?.Startup is null ? Visibility.Collapsed : Visibility.Visible;
                UpdateExecuteEnabled();
            }
            foreach (var choice in selectedChoices)
            {
                // Each choice starts ticked, matching the selection that brought it here.
                var box = new CheckBox { Content = FenlaTra.Core.LocalText.Display(choice.Title), IsChecked = true, Margin = new Thickness(0, 8, 0, 3) };
                selected[box] = choice;
                box.Checked += (_, _) => RefreshConsents();
                box.Unchecked += (_, _) => RefreshConsents();
                panel.Children.Add(box);
                panel.Children.Add(new TextBlock { Text = FenlaTra.Core.LocalText.Display(choice.Detail), FontSize = 12, Margin = new Thickness(24, 0, 0, 6), TextWrapping = TextWrapping.Wrap });
            }
            panel.Children.Add(recap);
            foreach (var consent in new CheckBox[] { permanent, cookies, recycle, startup })
            {
                panel.Children.Add(consent);
                consent.Checked += (_, _) => UpdateExecuteEnabled();
                consent.Unchecked += (_, _) => UpdateExecuteEnabled();
            }
            execute.Click += async (_, _) =>
            {
                if (plan is not null && execute.IsEnabled)
                {
                    // Plan and consent states are copied before the dialog closes, so the call
                    // below uses exactly what was confirmed at the click.
                    var currentPlan = plan;
                    var currentConsents = new ActionConsents(permanent.IsChecked == true, cookies.IsChecked == true, recycle.IsChecked == true, startup.IsChecked == true);
                    // Close before execution so the user sees the visible active-action card immediately.
                    window.DialogResult = true;
                    await VM.ExecuteControlledAsync(currentPlan, currentConsents);
                }
            };
            panel.Children.Add(execute);
            var close = new Button { Content = FenlaTra.Core.LocalText.Display("ANNULER"), Margin = new Thickness(0, 8, 0, 0) };
            close.Click += (_, _) => window.Close();
            panel.Children.Add(close);
            // Run once before showing so the first recap, consent visibility and button state
            // match the choices that start ticked.
            RefreshConsents();
            window.Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            window.ShowDialog();
        }
        catch (System.InvalidOperationException ex)
        {
            // Only InvalidOperationException is caught here; its message is localized and shown,
            // while other exceptions pass on.
            MessageBox.Show(FenlaTra.Core.LocalText.Display(ex.Message), FenlaTra.Core.LocalText.Display("FENLATRA"));
        }
    }
}

public sealed class MaintenanceChoice : Observable
{
    private bool selected;

    public MaintenanceChoice(MaintenanceAction action)
    {
        Action = action;
    }

    public MaintenanceAction Action { get; }

    public string Title => Action.Title;

    /// <summary>
    /// Detail and risk are joined with a middle dot, so detail "X" and risk "Y" give "X · Y".
    /// </summary>
    public string Detail => Action.Detail + " · " + Action.Risk;

    public bool Available => Action.Available;

    public bool Selected
    {
        get => selected;
        set
        {
            // Selection is forced false for an unavailable action, and the notification is raised
            // even when the value is unchanged. Setting true on an unavailable action still
            // notifies, with false.
            selected = value && Available;
            Changed(nameof(Selected));
        }
    }
}
