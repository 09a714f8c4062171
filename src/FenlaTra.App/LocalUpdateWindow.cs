/*
 * Builds a code-only window that reads the installed distribution settings, fetches a signed
 * update manifest, and then downloads and stages the package without installing it. All state
 * lives in constructor locals that the lambdas capture: the loaded settings, one HttpClient, the
 * last VerifiedUpdate and a busy flag. Sync derives both buttons' enabled state from those locals.
 * Run wraps every button action so that busy is set around it and the listed failure types become
 * a status message. A successful check must come before the download button is enabled, and a
 * finished download clears the update, so staging again needs a new check.
 */
using System;
using System.ComponentModel;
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
/// Checks the signed feed of the installed distribution and stages a verified package. Nothing is
/// installed: the staged copy is only shown.
/// </summary>
public sealed class LocalUpdateWindow : Window
{
    public LocalUpdateWindow()
    {
        Title = LocalText.Display("FENLATRA · mise à jour locale"); Width = 700; Height = 480;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = (Brush)Application.Current.FindResource("Background");
        Foreground = (Brush)Application.Current.FindResource("Text");
        // Assembly versions always carry four parts; the signed feed compares major.minor.patch.
        string current = typeof(App).Assembly.GetName().Version!.ToString(3);
        StackPanel panel = new() { Margin = new Thickness(24) };
        panel.Children.Add(new TextBlock { Text = LocalText.Display("Mise à jour signée"), FontSize = 23 });
        panel.Children.Add(new TextBlock { Text = LocalText.Display($"Version installée : {current}. Le manifeste doit être signé par l'autorité de cette installation ; le paquet est vérifié (taille et SHA-256) puis mis en attente, sans installation automatique."), TextWrapping = TextWrapping.Wrap, Foreground = (Brush)Application.Current.FindResource("Muted"), Margin = new Thickness(0, 12, 0, 12) });
        TextBlock status = new() { TextWrapping = TextWrapping.Wrap, Foreground = (Brush)Application.Current.FindResource("Cyan"), Margin = new Thickness(0, 0, 0, 12) };
        TextBox staged = new() { IsReadOnly = true, TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed, Margin = new Thickness(0, 0, 0, 12) };
        Button check = new() { Content = LocalText.Display("RECHERCHER UNE MISE À JOUR"), IsEnabled = false };
        Button download = new() { Content = LocalText.Display("TÉLÉCHARGER ET VÉRIFIER LE PAQUET"), IsEnabled = false, Margin = new Thickness(0, 8, 0, 0) };
        // settings stays null when loading throws, and Sync then keeps the check button disabled
        // for the life of the window.
        DistributionSettings? settings = null;
        try
        {
            settings = DistributionConfiguration.LoadInstalled();
            // A missing feed or a missing authority means no check can run; Sync applies the same
            // two-part test to the check button.
            status.Text = LocalText.Display(settings.FeedUri is null || settings.Authority is null
                ? "Aucune source de mise à jour signée n'est configurée pour cette installation. Rien ne sera téléchargé."
                : $"Source signée : {settings.FeedUri.IdnHost} · canal {settings.Authority.Channel}");
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException or KeyNotFoundException or InvalidOperationException or CryptographicException)
        { status.Text = LocalText.Display("Configuration de distribution refusée : " + error.Message); }
        // One client serves both the fetch and the download, and it is disposed only in Closed.
        HttpClient client = SignedUpdates.CreateClient();
        VerifiedUpdate? update = null;
        // busy is true only while Run awaits a step; it disables both buttons and also blocks
        // closing through the Closing handler.
        bool busy = false;
        void Sync()
        {
            // Check needs FeedUri and Authority. Download needs a fetched update marked Available,
            // so it stays off after a "no newer version" answer or a refused fetch.
            check.IsEnabled = !busy && settings?.FeedUri is not null && settings.Authority is not null;
            download.IsEnabled = !busy && update?.Available == true;
        }
        // Network, signature and staging refusals are reported; the window stays usable.
        async Task Run(Func<Task> step)
        {
            busy = true; Sync();
            try { await step(); }
            catch (Exception error) when (error is IOException or HttpRequestException or OperationCanceledException or UnauthorizedAccessException or InvalidOperationException or CryptographicException or JsonException or FormatException or Win32Exception)
            { update = null; status.Text = LocalText.Display("Mise à jour refusée : " + error.Message); }
            finally { busy = false; Sync(); }
        }
        // The null-forgiving operators hold because the button is enabled only when settings,
        // FeedUri and Authority are all non-null.
        check.Click += async (_, _) => await Run(async () =>
        {
            // update is cleared before fetching, so a failed fetch leaves download disabled
            // instead of pointing at the previous manifest.
            update = null; staged.Visibility = Visibility.Collapsed;
            status.Text = LocalText.Display("Lecture du manifeste signé…");
            update = await SignedUpdates.FetchAsync(settings!.FeedUri!, settings.Authority!, current, client, CancellationToken.None);
            status.Text = LocalText.Display(update.Available
                ? $"Version {update.Version} disponible · {CleanerViewModel.Size(update.Bytes)} · SHA256 {update.Sha256}\nManifeste valable jusqu'au {update.Expires.ToLocalTime():dd/MM/yyyy HH:mm}."
                : $"Aucune mise à jour plus récente que {current}.");
        });
        download.Click += async (_, _) => await Run(async () =>
        {
            // The pattern copies the current update into verified, so this download keeps its
            // package details even after update is reset.
            if (update is not { Available: true } verified) return;
            long total = verified.Bytes;
            // A Progress<long> created on the UI thread posts each report back to that thread, so
            // the callback may set status.Text directly.
            Progress<long> progress = new(count => status.Text = LocalText.Display($"Téléchargement : {count:N0} / {total:N0} octets"));
            // Disposing releases the held handles only; the staged file and its receipt stay in the
            // updates folder. The local cleaner has no owned-temporary root, so it does not offer them.
            using OwnedTempCopy copy = await SignedUpdates.DownloadAsync(verified, client, Path.Combine(ShieldStorageLocations.DataRoot, "updates"), progress, CancellationToken.None);
            // update is cleared after staging, so Run's final Sync turns the download button off;
            // staging again requires a new check.
            update = null;
            status.Text = LocalText.Display($"Paquet {verified.Version} vérifié et mis en attente. Aucune installation n'a été lancée.");
            // Only the receipt path is shown, in a read-only box that the user can select and copy
            // from.
            staged.Text = copy.Receipt.Path; staged.Visibility = Visibility.Visible;
        });
        panel.Children.Add(status);
        panel.Children.Add(staged);
        panel.Children.Add(check);
        panel.Children.Add(download);
        Button close = new() { Content = LocalText.Display("FERMER"), Margin = new Thickness(0, 16, 0, 0) };
        close.Click += (_, _) => Close();
        panel.Children.Add(close);
        // The first Sync sets the buttons from whatever the settings load produced, before any
        // click can happen.
        Sync();
        // Fetch and download have their own deadlines; closing waits for them so the client is
        // disposed only when idle.
        Closing += (_, e) => { if (busy) e.Cancel = true; };
        // Closed runs only after Closing has allowed the window to close, that is, when busy is
        // false.
        Closed += (_, _) => client.Dispose();
        Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }
}
