using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using FenlaTra.Core;
using FenlaTra.Windows;

namespace FenlaTra.App;

/// <summary>
/// Licence account: the stored licence is verified with the service and a key can be activated.
/// Only the service's answer is shown; nothing here unlocks a paid action.
/// </summary>
public sealed class HubAccountWindow : Window
{
    public HubAccountWindow()
    {
        Title = "FENLATRA · " + LocalText.Get("HubTitle"); Width = 680; Height = 520;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = (Brush)Application.Current.FindResource("Background");
        Foreground = (Brush)Application.Current.FindResource("Text");
        HubClient client = new();
        HubLicenseSession session = new(client, new HubLicenseVault(Path.Combine(ShieldStorageLocations.DataRoot, "hub")));
        bool busy = false;
        StackPanel panel = new() { Margin = new Thickness(24) };
        panel.Children.Add(new TextBlock { Text = LocalText.Get("HubTitle"), FontSize = 23 });
        panel.Children.Add(new TextBlock { Text = LocalText.Get("HubNote"), TextWrapping = TextWrapping.Wrap, Foreground = (Brush)Application.Current.FindResource("Muted"), Margin = new Thickness(0, 12, 0, 12) });
        TextBlock state = new() { TextWrapping = TextWrapping.Wrap, Foreground = (Brush)Application.Current.FindResource("Cyan"), Margin = new Thickness(0, 0, 0, 12) };
        TextBox key = new() { MaxLength = 80, Margin = new Thickness(0, 4, 0, 8) };
        Button activate = new() { Content = LocalText.Display("ACTIVER CETTE CLÉ"), IsEnabled = false };
        void Sync() => activate.IsEnabled = !busy && !string.IsNullOrWhiteSpace(key.Text);
        void Show(HubLicenseState s) => state.Text = LocalText.Display(
            (s.Verified ? "Licence vérifiée par le service." : "Licence non vérifiée : les actions payantes restent bloquées.") +
            $"\nStatut : {s.Status} · motif : {s.Reason}" +
            (s.Expires is { } expires ? $" · échéance {expires.ToLocalTime():dd/MM/yyyy HH:mm}" : "") +
            $"\nContrôle du {s.At.ToLocalTime():dd/MM/yyyy HH:mm:ss}");
        // Every call to the service runs with the window kept open and the key box frozen, and any
        // refusal is shown in place of the state.
        async Task Run(string pending, Func<Task<HubLicenseState>> call)
        {
            busy = true; key.IsEnabled = false; Sync(); state.Text = LocalText.Display(pending);
            try { Show(await call()); }
            // The activation request itself lets network, timeout and reply-shape failures through.
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidOperationException or CryptographicException
                or HttpRequestException or OperationCanceledException or JsonException or KeyNotFoundException)
            { state.Text = LocalText.Display("Licence non vérifiée : " + error.Message); }
            finally { busy = false; key.IsEnabled = true; Sync(); }
        }
        key.TextChanged += (_, _) => Sync();
        activate.Click += async (_, _) =>
        {
            if (!activate.IsEnabled) return;
            await Run("Activation en cours auprès du service…", () => session.ActivateAsync(key.Text.Trim(), CancellationToken.None));
            // The vault keeps the key only after the service has confirmed it, so the box is
            // cleared only then.
            if (session.State.Verified) key.Clear();
        };
        Loaded += async (_, _) =>
        {
            bool stored;
            try { stored = session.HasStoredKey; }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or CryptographicException)
            { state.Text = LocalText.Display("Licence enregistrée illisible : " + error.Message); return; }
            // Without a stored key the service is not contacted.
            if (stored) await Run("Vérification de la licence enregistrée…", () => session.VerifyStoredAsync(CancellationToken.None));
            else state.Text = LocalText.Display("Aucune licence enregistrée sur ce PC : les actions payantes restent bloquées.");
        };
        panel.Children.Add(state);
        panel.Children.Add(new TextBlock { Text = LocalText.Display("Clé de licence"), Foreground = (Brush)Application.Current.FindResource("Violet") });
        panel.Children.Add(key);
        panel.Children.Add(activate);
        panel.Children.Add(new TextBlock { Text = HubFreeTrial.Notice(), TextWrapping = TextWrapping.Wrap, Foreground = (Brush)Application.Current.FindResource("Muted"), Margin = new Thickness(0, 16, 0, 0) });
        Button close = new() { Content = LocalText.Display("FERMER"), Margin = new Thickness(0, 16, 0, 0) };
        close.Click += (_, _) => Close();
        panel.Children.Add(close);
        // A running check keeps the window open, so the client is disposed only once it is idle.
        Closing += (_, e) => { if (busy) e.Cancel = true; };
        Closed += (_, _) => client.Dispose();
        Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }
}
