using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using FenlaTra.Core;
using FenlaTra.Windows;

namespace FenlaTra.App;

/// <summary>
/// Exact preview of the selected real actions with one consent for files and one for startup
/// changes. Selected Windows guidance choices are listed with their own consent and go through the
/// same confirmation, so none of the selection is left behind.
/// </summary>
public sealed class RealMaintenanceWindow : Window
{
    public RealMaintenanceWindow(MaintenanceViewModel model)
    {
        Title = LocalText.Display("FENLATRA · actions sélectionnées"); Width = 760; Height = 640;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = (Brush)Application.Current.FindResource("Background");
        Foreground = (Brush)Application.Current.FindResource("Text");
        StackPanel panel = new() { Margin = new Thickness(24) };
        panel.Children.Add(new TextBlock { Text = LocalText.Display("Vérifier les actions choisies"), FontSize = 24 });
        string[] selected = model.Choices.Where(x => x.Selected && x.Available).Select(x => x.Action.Id).ToArray();
        string[] real = selected.Where(x => x.StartsWith("real-", StringComparison.Ordinal)).ToArray();
        string[] guides = selected.Except(real).ToArray();
        TextBlock status = new() { TextWrapping = TextWrapping.Wrap, Foreground = (Brush)Application.Current.FindResource("Cyan"), Margin = new Thickness(0, 12, 0, 12) };
        MaintenancePlan? guidance = null;
        RealMaintenancePlan? plan = null;
        // Guidance goes through the gate and the real actions through their own plan; both need an
        // idle model with a result, so either refusal leaves nothing to confirm.
        try { if (guides.Length > 0) guidance = model.PrepareSelected(guides); plan = model.PrepareRealSelected(real); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidOperationException)
        { status.Text = LocalText.Display("Aperçu refusé : " + error.Message); }
        if (plan is not null) AddPreview(model, panel, plan, guidance, status);
        panel.Children.Add(status);
        Button close = new() { Content = LocalText.Display("ANNULER"), Margin = new Thickness(0, 8, 0, 0) };
        close.Click += (_, _) => Close();
        panel.Children.Add(close);
        Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }

    private void AddPreview(MaintenanceViewModel model, StackPanel panel, RealMaintenancePlan plan, MaintenancePlan? guidance, TextBlock status)
    {
        CheckBox guideConsent = new() { Content = LocalText.Display("J'autorise l'ouverture des seuls paramètres Windows listés ; aucune modification automatique"), Margin = new Thickness(0, 4, 0, 4) };
        if (guidance is not null)
        {
            panel.Children.Add(new TextBlock { Text = LocalText.Display("Guidages Windows · vous agissez vous-même dans les paramètres ouverts\n" + string.Join("\n", guidance.Items.Select(x => $"• {x.Title} · {x.Detail}"))), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 4) });
            panel.Children.Add(guideConsent);
        }
        panel.Children.Add(new TextBox { Text = LocalText.Display(plan.Detail), IsReadOnly = true, TextWrapping = TextWrapping.Wrap, MaxHeight = 260, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Margin = new Thickness(0, 12, 0, 8) });
        panel.Children.Add(new TextBlock { Text = LocalText.Get("TrialBeforeExecution"), TextWrapping = TextWrapping.Wrap, Foreground = (Brush)Application.Current.FindResource("Muted") });
        SelectedRecycleCleaner? recycleCleaner = null;
        RecycleSelection? recycle = null;
        // Recycle items ride on the cleaner run and its files consent, so they are offered only
        // when the plan has files.
        bool filesPart = plan.Cleaner is not null, startupPart = plan.Startup is not null || plan.Restore.Count > 0;
        CheckBox files = new() { Content = LocalText.Display("Je confirme la suppression définitive des seuls fichiers listés et des éléments de corbeille choisis"), Visibility = filesPart ? Visibility.Visible : Visibility.Collapsed, Margin = new Thickness(0, 12, 0, 4) };
        CheckBox startup = new() { Content = LocalText.Display("Je confirme les changements du démarrage listés ; sauvegarde et retour arrière disponibles"), Visibility = startupPart ? Visibility.Visible : Visibility.Collapsed, Margin = new Thickness(0, 4, 0, 4) };
        Button addRecycle = new() { Content = LocalText.Display("AJOUTER DES ÉLÉMENTS DE LA CORBEILLE…"), Visibility = files.Visibility, Margin = new Thickness(0, 12, 0, 0) };
        TextBlock recycleSummary = new() { TextWrapping = TextWrapping.Wrap, Foreground = (Brush)Application.Current.FindResource("Violet") };
        Button execute = new() { Content = LocalText.Display("CONFIRMER CE RÉCAPITULATIF"), IsEnabled = false, Margin = new Thickness(0, 12, 0, 0) };
        void Sync() => execute.IsEnabled = (!filesPart || files.IsChecked == true) && (!startupPart || startup.IsChecked == true);
        files.Checked += (_, _) => Sync(); files.Unchecked += (_, _) => Sync();
        startup.Checked += (_, _) => Sync(); startup.Unchecked += (_, _) => Sync();
        addRecycle.Click += (_, _) =>
        {
            SelectedRecycleWindow window = new(true) { Owner = this };
            // A cancelled dialog keeps the earlier recycle selection; a new one withdraws the files
            // consent so it is given again for the changed list.
            if (window.ShowDialog() != true || window.ApprovedSelection is not { } approved) return;
            recycleCleaner = window.Cleaner; recycle = approved; files.IsChecked = false;
            recycleSummary.Text = string.Format(LocalText.Get("TrialRecycleSelected"), approved.Items.Count);
            Sync();
        };
        execute.Click += async (_, _) =>
        {
            if (!execute.IsEnabled) return;
            // Guidance runs first because the real run keeps the model busy, and Complete refuses a
            // busy model. Without its consent the gate records the guides as refused.
            if (guidance is not null)
            {
                try { model.Complete(guidance, guideConsent.IsChecked == true, address => { using var process = Process.Start(new ProcessStartInfo(address) { UseShellExecute = true }); return true; }); }
                catch (InvalidOperationException error)
                {
                    execute.IsEnabled = false;
                    status.Text = LocalText.Display("Guidage Windows refusé ; aucune action exécutée : " + error.Message);
                    return;
                }
                // The gate runs a plan once: if the real run is refused below and the consents are
                // ticked again, the next confirmation goes straight to the real run.
                guidance = null; guideConsent.IsEnabled = false;
            }
            Task run;
            // The view model checks the consents again and refuses synchronously, before anything
            // runs, so a refusal keeps this window open.
            try { run = model.ExecuteRealAsync(plan, files.IsChecked == true, startup.IsChecked == true, recycleCleaner, recycle); }
            catch (InvalidOperationException error)
            {
                execute.IsEnabled = false;
                status.Text = LocalText.Display("Exécution refusée : " + error.Message);
                return;
            }
            // Closed before the run is awaited so the active-action card shows at once.
            DialogResult = true;
            await run;
        };
        foreach (UIElement element in new UIElement[] { addRecycle, recycleSummary, files, startup, execute }) panel.Children.Add(element);
        Sync();
    }
}
