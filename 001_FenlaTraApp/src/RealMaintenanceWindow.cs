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
/// changes. Selected Windows guidance choices are opened separately, under their own consent.
/// </summary>
public sealed class RealMaintenanceWindow : Window
{
    public RealMaintenanceWindow(MaintenanceViewModel model)
    {
        Title = LocalText.Display("TRINITY · actions sélectionnées"); Width = 760; Height = 640;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = (Brush)Application.Current.FindResource("Background");
        Foreground = (Brush)Application.Current.FindResource("Text");
        StackPanel panel = new() { Margin = new Thickness(24) };
        panel.Children.Add(new TextBlock { Text = LocalText.Display("Vérifier les actions choisies"), FontSize = 24 });
        string[] selected = model.Choices.Where(x => x.Selected && x.Available).Select(x => x.Action.Id).ToArray();
        string[] real = selected.Where(x => x.StartsWith("real-", StringComparison.Ordinal)).ToArray();
        string[] guides = selected.Except(real).ToArray();
        if (guides.Length > 0) AddGuidance(model, panel, guides);
        TextBlock status = new() { TextWrapping = TextWrapping.Wrap, Foreground = (Brush)Application.Current.FindResource("Cyan"), Margin = new Thickness(0, 12, 0, 12) };
        RealMaintenancePlan? plan = null;
        try { plan = model.PrepareRealSelected(real); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidOperationException)
        { status.Text = LocalText.Display("Aperçu refusé : " + error.Message); }
        if (plan is not null) AddPreview(model, panel, plan, status);
        panel.Children.Add(status);
        Button close = new() { Content = LocalText.Display("ANNULER"), Margin = new Thickness(0, 8, 0, 0) };
        close.Click += (_, _) => Close();
        panel.Children.Add(close);
        Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }

    private void AddPreview(MaintenanceViewModel model, StackPanel panel, RealMaintenancePlan plan, TextBlock status)
    {
        panel.Children.Add(new TextBox { Text = LocalText.Display(plan.Detail), IsReadOnly = true, TextWrapping = TextWrapping.Wrap, MaxHeight = 260, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Margin = new Thickness(0, 12, 0, 8) });
        panel.Children.Add(new TextBlock { Text = LocalText.Get("TrialBeforeExecution"), TextWrapping = TextWrapping.Wrap, Foreground = (Brush)Application.Current.FindResource("Muted") });
        SelectedRecycleCleaner? recycleCleaner = null;
        RecycleSelection? recycle = null;
        bool startupPart = plan.Startup is not null || plan.Restore.Count > 0;
        CheckBox files = new() { Content = LocalText.Display("Je confirme la suppression définitive des seuls fichiers listés et des éléments de corbeille choisis"), Margin = new Thickness(0, 12, 0, 4) };
        CheckBox startup = new() { Content = LocalText.Display("Je confirme les changements du démarrage listés ; sauvegarde et retour arrière disponibles"), Visibility = startupPart ? Visibility.Visible : Visibility.Collapsed, Margin = new Thickness(0, 4, 0, 4) };
        Button addRecycle = new() { Content = LocalText.Display("AJOUTER DES ÉLÉMENTS DE LA CORBEILLE…"), Margin = new Thickness(0, 12, 0, 0) };
        TextBlock recycleSummary = new() { TextWrapping = TextWrapping.Wrap, Foreground = (Brush)Application.Current.FindResource("Violet") };
        Button execute = new() { Content = LocalText.Display("CONFIRMER CE RÉCAPITULATIF"), IsEnabled = false, Margin = new Thickness(0, 12, 0, 0) };
        void Sync()
        {
            // Recycle items ride on the files consent, so that box shows whenever either is present.
            bool filesPart = plan.Cleaner is not null || recycle is not null;
            files.Visibility = filesPart ? Visibility.Visible : Visibility.Collapsed;
            execute.IsEnabled = (!filesPart || files.IsChecked == true) && (!startupPart || startup.IsChecked == true);
        }
        files.Checked += (_, _) => Sync(); files.Unchecked += (_, _) => Sync();
        startup.Checked += (_, _) => Sync(); startup.Unchecked += (_, _) => Sync();
        addRecycle.Click += (_, _) =>
        {
            SelectedRecycleWindow window = new(true) { Owner = this };
            // A cancelled dialog keeps the earlier recycle selection; a new one withdraws the files
            // consent so it is given again for the changed list.
            if (window.ShowDialog() != true || window.ApprovedSelection is not { } approved) return;
            recycleCleaner = window.Service; recycle = approved; files.IsChecked = false;
            recycleSummary.Text = string.Format(LocalText.Get("TrialRecycleSelected"), approved.Items.Count);
            Sync();
        };
        execute.Click += async (_, _) =>
        {
            if (!execute.IsEnabled) return;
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

    private static void AddGuidance(MaintenanceViewModel model, StackPanel panel, string[] ids)
    {
        TextBlock result = new() { TextWrapping = TextWrapping.Wrap, Foreground = (Brush)Application.Current.FindResource("Cyan"), Margin = new Thickness(0, 8, 0, 12) };
        MaintenancePlan guidePlan;
        try { guidePlan = model.PrepareSelected(ids); }
        catch (InvalidOperationException error)
        {
            result.Text = LocalText.Display("Guidage Windows refusé : " + error.Message);
            panel.Children.Add(result);
            return;
        }
        panel.Children.Add(new TextBlock { Text = LocalText.Display("Guidages Windows · vous agissez vous-même dans les paramètres ouverts\n" + string.Join("\n", guidePlan.Items.Select(x => $"• {x.Title} · {x.Detail}"))), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 4) });
        CheckBox consent = new() { Content = LocalText.Display("J'autorise l'ouverture des seuls paramètres Windows listés ; aucune modification automatique"), Margin = new Thickness(0, 4, 0, 4) };
        Button open = new() { Content = LocalText.Display("OUVRIR LES PARAMÈTRES WINDOWS"), IsEnabled = false };
        consent.Checked += (_, _) => open.IsEnabled = true;
        consent.Unchecked += (_, _) => open.IsEnabled = false;
        open.Click += (_, _) =>
        {
            if (consent.IsChecked != true) return;
            // The gate passes only its fixed settings addresses. A shell launch of a protocol may
            // hand back no process, so only an exception (caught by the gate) counts as a failure.
            try { model.Complete(guidePlan, true, address => { using var process = Process.Start(new ProcessStartInfo(address) { UseShellExecute = true }); return true; }); result.Text = LocalText.Display(model.Final); }
            catch (InvalidOperationException error) { result.Text = LocalText.Display("Guidage Windows refusé : " + error.Message); }
            // The gate runs a prepared plan once, so the section is closed after any attempt.
            finally { open.IsEnabled = false; consent.IsEnabled = false; }
        };
        foreach (UIElement element in new UIElement[] { consent, open, result }) panel.Children.Add(element);
    }
}
