/*
 * Builds a WPF window that explains, in localized text, how the local browser cookie connector is
 * used, shows the folder holding its files, and offers a button that opens that folder in Windows
 * Explorer. The constructor resolves the folder once, lays out the text, a read-only path box and
 * the button, and the click handler reuses that same path.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using FenlaTra.Core;
using FenlaTra.Windows;

namespace FenlaTra.App;

internal sealed class CookieCompanionWindow : Window
{
    internal CookieCompanionWindow()
    {
        Title = LocalText.Display("TRINITY · connecteur cookies local");
        Width = 730;
        Height = 480;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // FindResource throws if the application resources lack the "Background" or "Text" keys.
        Background = (System.Windows.Media.Brush)Application.Current.FindResource("Background");
        Foreground = (System.Windows.Media.Brush)Application.Current.FindResource("Text");

        var folder = BrowserConnectorFolder();
        var panel = new StackPanel { Margin = new Thickness(24) };
        panel.Children.Add(new TextBlock { Text = LocalText.Display("Cookies · sélection dans le navigateur"), FontSize = 24 });
        panel.Children.Add(new TextBlock
        {
            Text = LocalText.Display("Le connecteur local agit uniquement dans le profil du navigateur où il est chargé. Le choix du profil dans SHIELD ne charge aucune extension et ne supprime aucun cookie.\n\n" +
                                     "Dans le connecteur : analyser les cookies, sélectionner explicitement les seules lignes voulues, vérifier l'aperçu puis confirmer séparément. Rien n'est présélectionné. Les valeurs des cookies ne sont ni affichées ni exportées. Une suppression peut déconnecter les sites choisis.\n\n" +
                                     "Chrome et Edge : moteur testé dans des profils jetables. Installation dans votre profil à valider. Firefox : distribution signée et parcours cookies encore à qualifier. Aucun résultat personnel n'est présumé."),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 16, 0, 16)
        });
        panel.Children.Add(new TextBox { Text = LocalText.Display(folder), IsReadOnly = true, TextWrapping = TextWrapping.Wrap });
        var open = new Button
        {
            Content = LocalText.Display("OUVRIR LES FICHIERS DU CONNECTEUR"),
            Margin = new Thickness(0, 16, 0, 0),
            IsEnabled = Directory.Exists(folder)
        };
        open.Click += (_, _) =>
        {
            try
            {
                Process.Start(new ProcessStartInfo("explorer.exe")
                {
                    UseShellExecute = true,
                    Arguments = $"\"{folder}\""
                });
            }
            catch (System.ComponentModel.Win32Exception exception)
            {
                // Only Win32Exception is caught here, and its message is shown in a box owned by
                // this window.
                MessageBox.Show(this, exception.Message, LocalText.Display("Connecteur local"));
            }
        };
        panel.Children.Add(open);
        // The ScrollViewer lets the long text scroll when the 480-pixel height is too small.
        Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }

    /// <summary>
    /// Development runs use the project path and other runs use the executable's base directory, so
    /// a base of C:\App\ gives C:\App\browser-connector.
    /// </summary>
    private static string BrowserConnectorFolder() =>
        Path.Combine(ShieldStorageLocations.IsDevelopment ? ShieldStorageLocations.DevelopmentProject : AppContext.BaseDirectory, "browser-connector");
}
